// STAND-IN for the DevExpress.Utils types (DefaultBoolean, the default tool-tip controller, the grid
// menu items) that Drarotro.SqlRepair.Wizard's report step uses. DevExpress is not served by any registry; these are
// written on WinForms, with only the members the report step and its Designer call.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace DevExpress.Utils
{
    public enum DefaultBoolean { True, False, Default }

    /// <summary>Gives the controls of its container the shared tool-tip controller.</summary>
    public class DefaultToolTipController : Component
    {
        public DefaultToolTipController(IContainer container) { container.Add(this); }

        public ToolTipController DefaultController { get { return ToolTipController.DefaultController; } }

        /// <summary>The tool tips are shown as plain text (WinForms ToolTip), so the HTML setting is not used.</summary>
        public void SetAllowHtmlText(Control control, DefaultBoolean value) { }
    }

    public delegate void ToolTipControllerGetActiveObjectInfoEventHandler(object sender, ToolTipControllerGetActiveObjectInfoEventArgs e);

    /// <summary>Asks its GetActiveObjectInfo handlers what to show under the mouse and shows it.</summary>
    public class ToolTipController
    {
        public static ToolTipController DefaultController { get; } = new ToolTipController();

        public event ToolTipControllerGetActiveObjectInfoEventHandler GetActiveObjectInfo;

        private ToolTip toolTip;
        private object shownId;

        internal ToolTipControlInfo ProcessMouseMove(Control control, Point position)
        {
            var e = new ToolTipControllerGetActiveObjectInfoEventArgs { SelectedControl = control, ControlMousePosition = position };
            GetActiveObjectInfo?.Invoke(this, e);
            if (toolTip == null)
                toolTip = new ToolTip();
            if (e.Info == null)
                toolTip.Hide(control);
            else if (!Equals(e.Info.Object, shownId))
                toolTip.Show(e.Info.Text, control, position.X + 12, position.Y + 18);
            shownId = e.Info?.Object;
            return e.Info;
        }
    }

    public class ToolTipControllerGetActiveObjectInfoEventArgs : EventArgs
    {
        public ToolTipControlInfo Info { get; set; }
        public Control SelectedControl { get; internal set; }
        public Point ControlMousePosition { get; internal set; }
    }

    public class ToolTipControlInfo
    {
        public ToolTipControlInfo(object @object, string text) { Object = @object; Text = text; }
        public object Object { get; }
        public string Text { get; }
    }
}

namespace DevExpress.Utils.Menu
{
    public class DXMenuItem
    {
        public DXMenuItem(string caption, EventHandler click) { Caption = caption; Click += click; }
        public string Caption { get; }
        public event EventHandler Click;
        internal void PerformClick() { Click?.Invoke(this, EventArgs.Empty); }
    }

    public class DXPopupMenu
    {
        public List<DXMenuItem> Items { get; } = new List<DXMenuItem>();
    }
}

namespace DevExpress.Data
{
    public enum ColumnSortOrder { None, Ascending, Descending }
}

namespace DevExpress.XtraEditors
{
    /// <summary>The check editor the grid opens while a check cell is changed.</summary>
    public class CheckEdit : CheckBox { }
}

namespace DevExpress.XtraEditors.Repository
{
    public class RepositoryItem : ISupportInitialize
    {
        public string Name { get; set; }
        void ISupportInitialize.BeginInit() { }
        void ISupportInitialize.EndInit() { }
    }

    /// <summary>Makes a grid column show and edit its values as check boxes.</summary>
    public class RepositoryItemCheckEdit : RepositoryItem { }
}
