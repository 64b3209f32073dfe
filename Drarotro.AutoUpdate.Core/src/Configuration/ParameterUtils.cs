/*
 * Builds a WinForms parameter form for one family and line from the FamiliesList tables, then
 * copies the entered values back into those tables and writes them out as XML. DrawParameters
 * picks the rows and filters them with ParameterValidated. It then creates a label plus a text box
 * or combo box for each ParameterID inside ControlContainer, naming each control with a prefix
 * (lbl, txt, cmb, cmd) and the ParameterID so the event handlers, ApplyScope and
 * SaveParameterValues can find it again. Shown values come first from an existing installation's
 * registry entries, then from the row's SelectedValue or DefaultValue. FamiliesList,
 * SelectedFamily and SelectedLine must be set before drawing, and SaveParameterValues reads the
 * controls DrawParameters left in the container.
 */
using Microsoft.Win32;
using System;
using System.Windows.Forms;
using Drarotro.Hesiod.Core;
using System.Linq;
using System.Collections.Generic;
using Drarotro.Hesiod.UI;
using Drarotro.AutoUpdate.Core.Products;
using Drarotro.Hesiod.Core.Utils;
using Drarotro.Hesiod.Core.Registry;
using Drarotro.Hesiod.Core.Configuration;
using System.Text.RegularExpressions;
using Drarotro.Hesiod.DataModel.Communication.Specific;
using System.Data;
using System.IO;
using System.Drawing;
using Drarotro.Hesiod.DataModel.Communication.Base;
using Drarotro.AutoUpdate.Core.Exceptions;

namespace Drarotro.AutoUpdate.Core.Configuration
{
    public class ParameterUtils
    {
        /// <summary>
        /// Real password text keyed by ParameterID; masked text boxes only show the ten-asterisk
        /// mask, so SaveParameterValues takes the value to write from here.
        /// </summary>
        private Dictionary<string, string> _passwords = null;

        public ProductManager ProdManager { get; set; }
        public Panel ControlContainer { get; set; }
        public FamiliesList FamiliesList { get; set; }
        /// <summary>
        /// ParameterIDs whose value the user changed with the folder browser; BClick and
        /// CSelectedIndexChanged check it before warning about an empty SERVER_SHARE.
        /// </summary>
        public List<string> DirtyControls { get; set; }
        /// <summary>
        /// Set by the change handlers whenever a text or selection changes outside DrawParameters'
        /// loading phase.
        /// </summary>
        public bool ModuleDirty { get; set; }
        /// <summary>
        /// True while DrawParameters fills controls, so the change events raised by setting Text
        /// and SelectedIndex do not mark the module dirty.
        /// </summary>
        public bool ParametersLoading { get; set; }
        /// <summary>
        /// Family and line that DrawParameters, ApplyScope and FamilySupportsFirstInstallation use
        /// to filter the tables.
        /// </summary>
        public string SelectedFamily { get; set; }
        public string SelectedLine { get; set; }

        public ParameterUtils()
        {
            _passwords = new Dictionary<string, string>();
            DirtyControls = new List<string>();
            ModuleDirty = false;
            ParametersLoading = false;
            FamiliesList = null;
            ProdManager = new ProductManager();
        }

        /// <summary>
        /// Given a 'Scope' returns True if this parameter can be changed or not.
        /// </summary>
        /// <param name="parameter">The parameter data that contains specifications about scope</param>
        /// <param name="Scope">The value of the configuration option of the scope parameter</param>
        /// <returns>True if can change, False if not</returns>
        public bool ParameterScopeValidated(DataRow parameter, string Scope)
        {
            // Scope rows for this parameter's ParameterID, Family and Line; a parameter with none
            // is changeable under any scope.
            DataRow[] scopes = FamiliesList.ParameterScope.Select(string.Format("ParameterID = '{0}' AND Family = '{1}' AND Line = '{2}'", parameter["ParameterID"].ToString(), parameter["Family"].ToString(), parameter["Line"].ToString()));
            if (scopes.Length == 0) { return true; }

            // Has scopes
            foreach (DataRow s in scopes)
            {
                // Otherwise it is changeable only when some row's InstallationType matches Scope
                // ignoring case; with a single 'Rede' row, Scope 'rede' gives true and any other
                // scope false.
                if (s["InstallationType"].ToString().Equals(Scope, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Validates if a given product parameter can be displayed in interface based on Registry key exists or value existis.
        /// </summary>
        /// <param name="parameter"></param>
        /// <returns></returns>
        public bool ParameterValidated(DataRow parameter, string SetupNINI)
        {
            bool validated = true;

            // A parameter hidden from the interface fails at once and skips the registry checks;
            // the server-configuration checks below also run only while this is still true.
            validated = (bool)parameter["VisibleInInterface"];

            if (validated)
            {
                // Every registry condition for this ParameterID, Family, Line and Application must
                // hold: the loop stops at the first failure, and with no rows the visibility flag
                // stands.
                DataRow[] r = FamiliesList.ParameterRegistryConditions.Select(string.Format("ParameterID = '{0}' AND Family = '{1}' AND Line = '{2}' AND Application = '{3}'", parameter["ParameterID"].ToString(), parameter["Family"].ToString(), parameter["Line"].ToString(), parameter["Application"]));

                foreach (DataRow condition in r)
                {
                    // With no Condition text, an empty RegistryValue means only the key must
                    // exist, otherwise that value must exist under the key; a row with a Condition
                    // is judged as a whole by RegistryConditionValidated.
                    if (condition["Condition"].ToString().Length == 0)
                    {
                        if (condition["RegistryValue"].ToString().Length == 0)
                        {
                            validated = RegistryConfigUtils.RegistryKeyExists(condition["RegistryKey"].ToString());
                        }
                        else
                        {
                            validated = RegistryConfigUtils.RegistryValueExists(condition["RegistryKey"].ToString(), condition["RegistryValue"].ToString());
                        }
                    }
                    else
                    {
                        validated = RegistryConfigUtils.RegistryConditionValidated(condition);
                    }

                    if (validated == false) { break; }
                }
            }

            // When the caller passed no INI path, TAG_UPDATE looks for its own SetupN.ini: it
            // finds the installed application by family, line and application and uses
            // InstallDir\SetupRede\<Line>\SetupN.ini if that file exists. SetupNINI is a by-value
            // parameter, so the path found stays within this call.
            if (parameter["ParameterID"].ToString().Equals("TAG_UPDATE"))
            {
                if (validated && SetupNINI.Length == 0)
                {
                    string p = ProdManager.GenerateKey(parameter["Family"].ToString(), parameter["Line"].ToString(), parameter["Application"].ToString());
                    if (ProdManager.ContainsKey(p))
                    {
                        ApplicationDefinition app = ProdManager[p];
                        if (app.LoadedFromRegistry && app.InstallDir != null && !string.IsNullOrEmpty(app.InstallDir))
                        {
                            string filePath = Path.Combine(app.InstallDir, "SetupRede", parameter["Line"].ToString(), "SetupN.ini");
                            if (File.Exists(filePath))
                            {
                                SetupNINI = filePath;
                            }
                        }

                        if (SetupNINI.Length > 0)
                        {
                            // Here conditions are grouped by ServerConfigurationKey: inside one
                            // key any passing condition is enough, but every key must pass. For
                            // example, two rows for key A and one for key B pass only when one of
                            // the A rows and the B row hold.
                            DataRow[] sc = FamiliesList.ParameterServerConfigConditions.Select(string.Format("ParameterID = '{0}' AND Family = '{1}' AND Line = '{2}' AND Application = '{3}'", parameter["ParameterID"].ToString(), parameter["Family"].ToString(), parameter["Line"].ToString(), parameter["Application"]));

                            foreach (string key in sc.Select(s => s["ServerConfigurationKey"]).Distinct())
                            {
                                bool configValidated = true;
                                foreach (DataRow condition in sc.Where(s => s["ServerConfigurationKey"].ToString().Equals(key)))
                                {
                                    // Each condition compares the value read from the INI's
                                    // Servidor section under its ServerConfigurationKey with
                                    // ReferenceValue, using the row's Condition.
                                    string ss = IniFileAccessHelper.IniReadValue(SetupNINI, "Servidor", condition["ServerConfigurationKey"].ToString());
                                    configValidated = RegistryConfigUtils.CompareTextConditions(condition["Condition"].ToString(), ss, condition["ReferenceValue"].ToString());
                                    if (configValidated == true) { break; }
                                }

                                if (configValidated == false)
                                {
                                    validated = configValidated;
                                }
                            }
                        }
                    }
                }
            }

            // For any still-valid parameter with an INI path, all server conditions are then tried
            // as one flat list: the first passing one keeps it valid, rows that all fail make it
            // invalid, and no rows leave it valid. DrawParameters passes an empty path, so from
            // there this only runs for TAG_UPDATE after it found its file.
            if (validated && SetupNINI.Length > 0)
            {

                DataRow[] sc = FamiliesList.ParameterServerConfigConditions.Select(string.Format("ParameterID = '{0}' AND Family = '{1}' AND Line = '{2}' AND Application = '{3}'", parameter["ParameterID"].ToString(), parameter["Family"].ToString(), parameter["Line"].ToString(), parameter["Application"]));

                foreach (DataRow condition in sc)
                {
                    string ss = IniFileAccessHelper.IniReadValue(SetupNINI, "Servidor", condition["ServerConfigurationKey"].ToString());
                    validated = RegistryConfigUtils.CompareTextConditions(condition["Condition"].ToString(), ss, condition["ReferenceValue"].ToString());

                    if (validated) { break; }
                }
            }

            return validated;
        }

        public void DrawCustomAction(TextBox t, DataRow parameter, bool parameterReadOnly)
        {
            // Adds the behaviour named by the parameter's CustomAction to a drawn text box; any
            // other action value leaves the box as it is.
            string action = parameter["CustomAction"].ToString().ToUpper();
            switch (action)
            {
                case "FOLDERBROWSERDIALOG":
                    {
                        // The folder path can then only change through the button. The box is
                        // narrowed by 25 and the 20-wide button placed 5 past its right edge: with
                        // the usual 240 width the box ends at 210 + 215 = 425 and the button spans
                        // 430 to 450, where the box used to end.
                        t.ReadOnly = true;
                        t.Width -= 25;
                        Button b = new Button();
                        ControlContainer.Controls.Add(b);
                        // The cmd prefix plus ParameterID lets BClick find the matching txt box
                        // and lets ApplyScope enable or disable the button; Tag keeps the action
                        // for BClick's switch.
                        b.Name = "cmd" + parameter["ParameterID"].ToString();
                        b.Tag = parameter["CustomAction"].ToString();
                        b.Click += new EventHandler(BClick);
                        ControlContainer.Controls.Add(b);
                        b.Height = t.Height;
                        b.Top = t.Top;
                        b.Width = 20;
                        b.Left = (10 + 200) + t.Width + 5;
                        b.Text = "...";
                        b.Font = new Font(FontFamily.GenericSansSerif, 5);
                        if (parameterReadOnly) { b.Enabled = false; }
                    }
                    break;
                case "MASKEDPASSWORDEDIT":
                    {
                        // Only hides the typed characters; the real text reaches _passwords when
                        // the box is validated in t_Validated.
                        t.PasswordChar = '*';

                        if (parameterReadOnly) { t.Enabled = false; }
                    }
                    break;
            }
        }

        private void BClick(Object sender, EventArgs e)
        {
            // Recovers the ParameterID from the button name, opens the dialog at the box's current
            // path and copies a chosen path back into the box.
            Button b = (Button)sender;
            string pid = b.Name.Replace("cmd", "");
            string action = b.Tag.ToString().ToUpper();
            switch (action)
            {
                case "FOLDERBROWSERDIALOG":
                    {
                        FolderBrowserDialog f = new FolderBrowserDialog();
                        TextBox pText = (TextBox)ControlContainer.Controls["txt" + pid];
                        f.SelectedPath = pText.Text;
                        f.Description = Properties.Resources.RES_SelectFolder;
                        f.ShowDialog(ControlContainer);
                        if (f.SelectedPath.Length > 0)
                        {
                            // Mark as dirty
                            if (pText.Text != f.SelectedPath)
                            {
                                if (!DirtyControls.Contains(pid)) { DirtyControls.Add(pid); }
                            }

                            pText.Text = f.SelectedPath;

                            // If this is the TAG_PATH in the named Configuration it can only be reports, If no server path inform
                            if (ControlContainer.Controls.ContainsKey("cmbINST_TYPE") && ControlContainer.Controls.ContainsKey("txtSERVER_SHARE"))
                            {
                                ComboBox cbInstType = (ComboBox)ControlContainer.Controls["cmbINST_TYPE"];
                                TextBox t = (TextBox)ControlContainer.Controls["txtSERVER_SHARE"];
                                // Warns only when the installation type is 'Rede', the changed box
                                // is TAG_PATH, the user changed that path and the server share box
                                // is still empty.
                                if (cbInstType.SelectedItem != null && ((DataRow)cbInstType.SelectedItem)["ParameterValue"].ToString().Equals("Rede") && pid.Equals("TAG_PATH") && DirtyControls.Contains(pid) && t.Text.Length == 0)
                                {
                                    HesiodDialogs.InfoDialogDetail(Properties.Resources.RES_EnterNetworkShare_Title, Properties.Resources.RES_EnterNetworkShare_Detail + Environment.NewLine + Environment.NewLine + Properties.Resources.RES_EnterNetworkShare_Example);
                                }
                            }
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Given a controlValue and a container, the scope for some parameters will be validated and configured for the interface
        /// </summary>
        /// <param name="controlValue">The value of the combo box configuration</param>
        /// <param name="controlContainer">The container to draw flow panel container.</param>
        public void ApplyScope(string controlValue, Panel controlContainer)
        {
            // Re-checks every parameter of the selected family and line against the chosen scope
            // value. A parameter of an already installed product stays disabled whatever the
            // scope.
            DataRow[] parameters = FamiliesList.ProductParameters.Select(string.Format("Family = '{0}' AND Line = '{1}'", SelectedFamily, SelectedLine));

            foreach (DataRow p in parameters)
            {
                string pid = p["ParameterID"].ToString();
                bool enabled = ParameterScopeValidated(p, controlValue);

                //// Se o produto para esta famila/linha/aplicação existe na registry, os parametros não se podem alterar.
                if (ValidateParameterReadOnly(p, parameters)) { enabled = false; }

                // Controls are found by prefix plus ParameterID; a parameter that was never drawn
                // has none and is skipped.
                if (controlContainer.Controls.ContainsKey("txt" + pid)) { ((TextBox)controlContainer.Controls["txt" + pid]).Enabled = enabled; };
                if (controlContainer.Controls.ContainsKey("cmb" + pid)) { ((ComboBox)controlContainer.Controls["cmb" + pid]).Enabled = enabled; };
                if (controlContainer.Controls.ContainsKey("cmd" + pid)) { ((Button)controlContainer.Controls["cmd" + pid]).Enabled = enabled; };
                if (controlContainer.Controls.ContainsKey("lbl" + pid)) { ((Label)controlContainer.Controls["lbl" + pid]).Enabled = enabled; };
            }
        }

        public void CSelectedIndexChanged(object sender, EventArgs e)
        {
            // DrawParameters attaches this only to the INST_TYPE combo, so each selection
            // re-applies scope to all controls using the selected ParameterValue.
            if (!ParametersLoading) { ModuleDirty = true; }
            ComboBox cb = (ComboBox)sender;

            // SelectedItem is null when the index is -1, and then no scope is applied.
            if (cb.SelectedItem == null) { return; }

            string cv = ((DataRow)cb.SelectedItem)["ParameterValue"].ToString();
            string cId = ((DataRow)cb.SelectedItem)["ParameterID"].ToString();
            ApplyScope(cv, ControlContainer);

            // If this is the INST_TYPE and the SERVER_SHARE is NEW and empty, alert the user.
            if (ControlContainer.Controls.ContainsKey("txtSERVER_SHARE") && cId.Equals("INST_TYPE") && cv.Equals("Rede", StringComparison.OrdinalIgnoreCase) && DirtyControls.Contains("TAG_PATH") && ((TextBox)ControlContainer.Controls["txtSERVER_SHARE"]).Text.Length == 0)
            {
                HesiodDialogs.InfoDialogDetail(Properties.Resources.RES_EnterNetworkShare_Title, Properties.Resources.RES_EnterNetworkShare_Detail + Environment.NewLine + Environment.NewLine + Properties.Resources.RES_EnterNetworkShare_Example);
            }
        }

        public int GetComboBoxIndex(ComboBox c, DataRow parameter)
        {
            // Picks the index in this order, matching ParameterValue ignoring case: the value
            // stored by an existing installation, the only item when there is just one, then the
            // row's SelectedValue. For example, with items 'A' and 'B', no installed value and
            // SelectedValue 'b', the result is 1; -1 means no match, which DrawParameters turns
            // into 0.
            string parameterFromExistingInstallation = GetParameterFromExistingInstallation(parameter);

            if (parameterFromExistingInstallation.Length > 0)
            {
                foreach (DataRow pv in c.Items)
                {
                    if (pv["ParameterValue"].ToString().Equals(parameterFromExistingInstallation, StringComparison.OrdinalIgnoreCase))
                    {
                        return c.Items.IndexOf(pv);
                    }
                }
            }

            if (c.Items.Count == 1) { return 0; }

            if (parameter["SelectedValue"].ToString().Length == 0) { return -1; }

            foreach (DataRow pv in c.Items)
            {
                if (pv["ParameterValue"].ToString().Equals(parameter["SelectedValue"].ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    return c.Items.IndexOf(pv);
                }
            }

            return -1;
        }

        public void t_TextChanged(object sender, EventArgs e)
        {
            // Any text edit after loading marks the module dirty.
            if (!ParametersLoading) { ModuleDirty = true; }
        }

        public void t_Validated(object sender, EventArgs e)
        {
            TextBox t = (TextBox)sender;
            // Tag holds the CustomAction text set in DrawParameters; for masked boxes the current
            // text is stored as the password under the box name without its txt prefix.
            string action = t.Tag.ToString().ToUpper();

            switch (action)
            {
                case "MASKEDPASSWORDEDIT":
                    {
                        MaskPassword(t.Name.Substring("txt".Length), t.Text);
                    }
                    break;
            }
        }

        /// <summary>
        /// Given a parameterID and a password, the control is masked
        /// </summary>
        /// <param name="parameter">the parameter id</param>
        /// <param name="password">the password value</param>
        public string MaskPassword(string parameter, string password)
        {
            string mask = "**********";
            // Text equal to the mask is the mask echoed back from the box, so it does not
            // overwrite the stored password; any other text replaces or adds the entry, and the
            // caller always gets the mask back.
            if (!password.Equals(mask))
            {
                // Save the password itself for later use.
                if (_passwords.Keys.Contains(parameter))
                {
                    _passwords[parameter] = password;
                }
                else
                {
                    _passwords.Add(parameter, password);
                }
            }
            return mask;
        }

        /// <summary>
        /// Returns a password for a given parameter
        /// </summary>
        /// <param name="parameter">the parameterID</param>
        /// <returns>empty string is parameter doesn't exist. Otherwise returns password for the parameter</returns>
        public string RetrievePassword(string parameter)
        {
            if (_passwords.Keys.Contains(parameter))
            {
                return _passwords[parameter];
            }
            return "";
        }

        public string ParseTextBoxParameterValue(DataRow parameter, bool replaceExistingValue)
        {
            // Picks a text box's starting value: an existing installation's registry value first,
            // then SelectedValue unless it is empty or replaceExistingValue is true, otherwise
            // DefaultValue with its placeholder expanded.
            string s = GetParameterFromExistingInstallation(parameter);

            if (s.Length > 0) { return s; }

            if (parameter["SelectedValue"].ToString().Length > 0 && !replaceExistingValue)
            {
                s = parameter["SelectedValue"].ToString();
            }
            else
            {
                string d = parameter["DefaultValue"].ToString();
                // A DefaultValue starting with % has its %name% match replaced by the registry
                // value of that name under PwsRegistryKeyPath in HKLM; for example '%INSTDIR%'
                // becomes the value named INSTDIR, and it stays as written when the key or value
                // is missing.
                if (d.StartsWith("%"))
                {
                    foreach (Match m in Regex.Match(d, @".*%(\w+)%").Captures)
                    {
                        RegistryKey pws = Registry.LocalMachine.OpenSubKey(RegistryProxy.PwsRegistryKeyPath, false);
                        if (pws != null)
                        {
                            object v = pws.GetValue(m.Value.Replace("%", ""));
                            if (v != null)
                            {
                                d = d.Replace(m.Value, v.ToString());
                            }
                            pws.Close();
                        }
                    }

                    s = d;
                }
                else if (d.StartsWith("$"))
                {
                    // A DefaultValue starting with $ is expanded the same way from environment
                    // variables, so '$TEMP$' becomes the value of TEMP.
                    foreach (Match m in Regex.Match(d, @".*\$(\w+)\$").Captures)
                    {
                        d = d.Replace(m.Value, Environment.GetEnvironmentVariable(m.Value.Replace("$", "")));
                    }

                    s = d;
                }
                else
                {
                    s = d;
                }
            }

            // For masked parameters the chosen value is stored as the password and the box gets
            // the mask instead.
            if (parameter["CustomAction"].ToString().ToUpper().Equals("MASKEDPASSWORDEDIT"))
            {
                return MaskPassword(parameter["ParameterID"].ToString(), s);
            }

            return s;
        }

        /// <summary>
        /// Writes parameters values in to a .pserver or .pclient configuration file
        /// </summary>
        /// <param name="fileName">the File name to write to.</param>
        public void SaveParameterValues(string fileName, string family, string line)
        {
            // With no controls drawn there is nothing to read, and neither the tables nor the file
            // are touched.
            if (ControlContainer.Controls.Count == 0) { return; }

            // Every parameter row of the family and line, matched ignoring case, gets
            // SelectedValue from its control, or its DefaultValue when it is hidden or has no
            // control.
            foreach (DataRow p in FamiliesList.ProductParameters)
            {
                // Do for all visible in interface perimeters
                if (p["Family"].ToString().Equals(family, StringComparison.OrdinalIgnoreCase) && p["Line"].ToString().Equals(line, StringComparison.OrdinalIgnoreCase))
                {
                    if ((bool)p["VisibleInInterface"])
                    {
                        // A parameter with no list values was drawn as a text box. This lookup
                        // filters by ParameterID, Family, Line and Application, as drawing does.
                        if (FamiliesList.ProductParameterValues.Select(string.Format("ParameterID = '{0}' AND Family = '{1}' AND Line = '{2}' AND Application = '{3}'", p["ParameterID"].ToString(), p["Family"].ToString(), p["Line"].ToString(), p["Application"].ToString())).Length == 0)
                        {
                            // If this text box was never drawn, because ParameterValidated failed,
                            // the DefaultValue is used.
                            TextBox t = (TextBox)ControlContainer.Controls["txt" + p["ParameterID"].ToString()];
                            if (t == null) { p["SelectedValue"] = p["DefaultValue"].ToString(); continue; }
                            p["SelectedValue"] = t.Text;

                            // For masked parameters, register in config file , not * length
                            if (p["CustomAction"].ToString().Equals("MASKEDPASSWORDEDIT", StringComparison.OrdinalIgnoreCase))
                            {
                                // invoke validate 
                                t_Validated(t, null);
                                // t_Validated stores the box text unless it is the mask, so the
                                // dictionary holds the latest real password, and that password
                                // replaces the masked text just copied.
                                p["SelectedValue"] = RetrievePassword(p["ParameterID"].ToString());
                            }
                        }
                        else
                        {
                            // Combo parameters start from DefaultValue and take the selected
                            // item's ParameterValue when a combo with a selection exists.
                            p["SelectedValue"] = p["DefaultValue"].ToString();

                            if (ControlContainer.Controls["cmb" + p["ParameterID"].ToString()] != null && ((ComboBox)ControlContainer.Controls["cmb" + p["ParameterID"].ToString()]).SelectedItem != null)
                            {
                                p["SelectedValue"] = ((DataRow)((ComboBox)ControlContainer.Controls["cmb" + p["ParameterID"].ToString()]).SelectedItem)["ParameterValue"].ToString();
                            }
                        }
                    }
                    else
                    {
                        // Hidden parameters always get their DefaultValue.
                        p["SelectedValue"] = p["DefaultValue"].ToString();
                    }
                }
            }
            // The whole FamiliesList is written as XML, not only this family and line; an empty
            // fileName only updates the tables in memory.
            if ((fileName.Length > 0))
            {
                FamiliesList.WriteXml(fileName);
            }
        }


        /// <summary>
        /// Verifies if the product allows first installation in this phase, line, Family. If no Manager is returns false
        /// </summary>
        /// <returns></returns>
        public bool FamilySupportsFirstInstallation()
        {
            if (FamiliesList == null || ProdManager == null)
            {
                return false;
            }

            // In client context first installation is always allowed.
            if (ProdManager.ClientContext)
            {
                return true;
            }
            else
            {
                int phase = ProdManager.GetFamilyPhaseID(SelectedFamily, SelectedLine);
                // A family and line absent from Families never allow it.
                if (FamiliesList.Families.Select(string.Format("Family = '{0}' AND Line = '{1}'", SelectedFamily, SelectedLine)).Length == 0) { return false; }

                // A phase of -1, or a phase with no FamilyPhases row for this family and line,
                // allows first installation; otherwise the AllowFirstInstallation flag of the
                // first matching row decides.
                if (phase == -1) { return true; }

                DataRow[] c = FamiliesList.FamilyPhases.Select(string.Format("Family = '{0}' AND Line = '{1}' AND PhaseMinor = '{2}'", SelectedFamily, SelectedLine, phase));
                if (c.Length == 0) { return true; }

                if ((bool)c[0]["AllowFirstInstallation"]) { return true; }
            }

            return false;
        }

        public void DrawParameters()
        {
            ComboBox iType = null;
            int top = 0;
            // Set before any control is created so the TextChanged and SelectedIndexChanged events
            // raised while filling controls do not mark the module dirty.
            ParametersLoading = true;

            if (FamiliesList == null || ProdManager == null) { return; }

            if (FamiliesList.Families.Select(string.Format("Family = '{0}' AND Line = '{1}'", SelectedFamily, SelectedLine)).Length == 0) { return; }

            // ParameterIDs already drawn; several rows can share a ParameterID for different
            // applications, and only the first one that passes ParameterValidated gets controls.
            List<string> pDrawn = new List<string>();

            // Se o ficheiro de configuração dos produtos define que os parâmetros INST_TYPE e TAG_PATH existem, garantir que existe o parametro SERVER_SHARE para especificar o 
            // caminho do servidor no caso de instalações remotas
            if (FamiliesList.ProductParameters.Select(string.Format("Family = '{0}' AND Line = '{1}' AND ParameterID = 'INST_TYPE'", SelectedFamily, SelectedLine)).Length != 0)
            {
                if (FamiliesList.ProductParameters.Select(string.Format("Family = '{0}' AND Line = '{1}' AND ParameterID = 'TAG_PATH'", SelectedFamily, SelectedLine)).Length != 0)
                {
                    if (FamiliesList.ProductParameters.Select(string.Format("Family = '{0}' AND Line = '{1}' AND ParameterID = 'SERVER_SHARE'", SelectedFamily, SelectedLine)).Length == 0)
                    {
                        // The added row gets a scope row for 'Rede', so ApplyScope enables
                        // SERVER_SHARE only while INST_TYPE is 'Rede'.
                        FamiliesList.ProductParameters.AddProductParametersRow(Guid.NewGuid().ToString(), "SERVER_SHARE", SelectedFamily, SelectedLine, "", "", "", Properties.Resources.RES_ServerShare, "", "", true, 99, "");
                        FamiliesList.ParameterScope.AddParameterScopeRow("SERVER_SHARE", SelectedFamily, SelectedLine, "", "Rede");
                    }
                }
            }

            DataRow[] pTable = FamiliesList.ProductParameters.Select(string.Format("Family = '{0}' AND Line = '{1}'", SelectedFamily, SelectedLine));

            if (pTable.Length == 0) { return; }

            // Each drawn parameter takes one 35-pixel row (label height 30 plus 5): the first sits
            // at 10, the second at 45, and the container grows to the next top plus 70.
            top = 10;
            foreach (DataRow p in pTable)
            {
                if (!pDrawn.Contains(p["ParameterID"].ToString()))
                {
                    if (ParameterValidated(p, ""))
                    {
                        // Decided before drawing so that both text boxes and combos can be
                        // disabled when the product is already installed.
                        bool readOnly = ValidateParameterReadOnly(p, pTable);
                        pDrawn.Add(p["ParameterID"].ToString());
                        Label l = new Label();
                        ControlContainer.Controls.Add(l);
                        l.Name = "lbl" + p["ParameterID"].ToString();
                        l.Text = p["ParameterName"].ToString() + ":";
                        l.Left = 10;
                        l.Height = 30;
                        l.Width = 190;
                        l.Visible = true;
                        l.Top = top;

                        // Rows in ProductParameterValues turn the parameter into a drop-down list;
                        // no rows means a free text box.
                        DataRow[] pv = FamiliesList.ProductParameterValues.Select(string.Format("ParameterID = '{0}' AND Family = '{1}' AND Line = '{2}' AND Application = '{3}'", p["ParameterID"].ToString(), p["Family"].ToString(), p["Line"].ToString(), p["Application"].ToString()));

                        if (pv.Length == 0)
                        {
                            TextBox t = new TextBox();
                            // Handlers are attached before Text is set, so setting Text fires
                            // TextChanged while ParametersLoading is still true.
                            t.TextChanged += new EventHandler(t_TextChanged);
                            t.Validated += new EventHandler(t_Validated);
                            // Tag carries the CustomAction so t_Validated can tell masked boxes
                            // apart.
                            t.Tag = p["CustomAction"].ToString();
                            ControlContainer.Controls.Add(t);
                            t.Name = "txt" + p["ParameterID"].ToString();
                            t.Text = ParseTextBoxParameterValue(p, false);
                            t.Left = 10 + 200;
                            t.Width = 240;
                            t.Visible = true;
                            t.Top = top;
                            if (p["CustomAction"].ToString().Length > 0)
                            {
                                // With a custom action, DrawCustomAction applies readOnly to the
                                // button or the masked box.
                                DrawCustomAction(t, p, readOnly);
                            }
                            else
                            {
                                if (readOnly) { t.Enabled = false; }
                            }
                        }
                        else
                        {
                            ComboBox cb = new ComboBox();
                            ControlContainer.Controls.Add(cb);
                            cb.Name = "cmb" + p["ParameterID"].ToString();
                            cb.Left = 10 + 200;
                            cb.Width = 240;
                            cb.Visible = true;
                            cb.Top = top;
                            cb.DropDownStyle = ComboBoxStyle.DropDownList;

                            // Only the INST_TYPE combo drives scope; its handler is attached
                            // before SelectedIndex is set, so the first selection already runs
                            // ApplyScope.
                            if (p["ParameterID"].ToString().Equals("INST_TYPE", StringComparison.OrdinalIgnoreCase))
                            {
                                cb.SelectedIndexChanged += new EventHandler(CSelectedIndexChanged);
                                iType = cb;
                            }

                            // Items are the value DataRows themselves; the handlers and
                            // GetComboBoxIndex read ParameterValue from them, while ParameterAlias
                            // is what the user sees.
                            foreach (DataRow pv2 in pv) { cb.Items.Add(pv2); }
                            if (cb.Items.Count > 0)
                            {
                                cb.DisplayMember = "ParameterAlias";
                                cb.ValueMember = "ParameterValue";

                                cb.SelectedIndex = GetComboBoxIndex(cb, p);

                                // When nothing matches, the first item is selected, so a combo
                                // with items always has a selection.
                                if (cb.SelectedIndex == -1)
                                {
                                    cb.SelectedIndex = 0;
                                }
                            }
                            if (readOnly) { cb.Enabled = false; }
                        }

                        top += l.Height + 5;
                        ControlContainer.Height = top + 70;
                    }
                }
            }

            // ApplyScope runs once more after all controls exist, because when the INST_TYPE
            // selection first fired, parameters drawn after it had no controls yet.
            if (iType != null)
            {
                if (iType.SelectedItem != null) { ApplyScope(((DataRow)iType.SelectedItem)["ParameterValue"].ToString(), ControlContainer); }
            }

            ParametersLoading = false;
        }

        private bool ValidateParameterReadOnly(DataRow parameter, DataRow[] parameters)
        {
            // A parameter is read-only when any row in parameters with the same ParameterID,
            // ignoring case, belongs to an application that ProdManager loaded from the registry;
            // TAG_UPDATE is never read-only, and an empty array gives false.
            bool readOnly = false;

            foreach (DataRow p in parameters)
            {
                if (parameter["ParameterID"].ToString().Equals("TAG_UPDATE"))
                {
                    return false;
                }

                if (p["ParameterID"].ToString().Equals(parameter["ParameterID"].ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    string key = ProdManager.GenerateKey(p["Family"].ToString(), p["Line"].ToString(), p["Application"].ToString());
                    if (ProdManager.ContainsKey(key) && ProdManager[key].LoadedFromRegistry)
                    {
                        readOnly = true;
                        break;
                    }
                }
            }

            return readOnly;
        }

        /// <summary>
        /// Given a ParameterID return the parameter data from existing installation based on Registry, or an empty string if not installed or if this parameter doesn't exists
        /// </summary>
        /// <param name="parameter"></param>
        /// <returns></returns>
        private string GetParameterFromExistingInstallation(DataRow parameter)
        {
            string registryPath = string.Empty;
            // Client and non-client contexts read installed values from different service keys
            // under PwsRegistryKeyPath, each ending in Applications\<Family>\<Line>.
            if (ProdManager.ClientContext)
            {
                registryPath = RegistryProxy.PwsRegistryKeyPath + @"\Services\Ixriren AutoUpdateClient\Applications\" + parameter["Family"].ToString() + @"\" + parameter["Line"].ToString();
            }
            else
            {
                registryPath = RegistryProxy.PwsRegistryKeyPath + @"\Services\Ixriren AutoUpdate\Applications\" + parameter["Family"].ToString() + @"\" + parameter["Line"].ToString();
            }

            RegistryKey appc = Registry.LocalMachine.OpenSubKey(registryPath, false);
            // A missing key or a missing value both give an empty string, which callers treat as
            // not installed.
            if (appc == null) { return string.Empty; }

            string result = (string)appc.GetValue(parameter["ParameterID"].ToString(), string.Empty);
            appc.Close();

            return result;
        }
    }
}
