/*
 * Describes what can be installed as a DataSet of nine tables: families and lines, their
 * applications and the dependencies between them, the phases of each family line, and the product
 * parameters with their allowed values, scopes, and the registry or server configuration
 * conditions attached to them. Each table is a TypedTable, so its columns are strings unless its
 * constructor adds typed ones after the base columns, and rows are filled by position. The
 * properties cast the table found by name, so they rely on the names the constructor gives.
 */
using System;
using System.Data;

namespace Drarotro.Hesiod.DataModel.Communication.Specific
{
    /// <summary>
    /// The families, applications and product parameters the Deployment Center offers; also
    /// kept on disk as NewApplicationsList.xml and the .pserver/.pclient parameter files.
    /// </summary>
    public class FamiliesList : DataSet
    {
        public FamiliesList()
        {
            // DataSetName becomes the root element name when the set is written as XML.
            DataSetName = "FamiliesList";
            Tables.Add(new FamiliesDataTable());
            Tables.Add(new ApplicationsDataTable());
            Tables.Add(new ApplicationDependenciesDataTable());
            Tables.Add(new FamilyPhasesDataTable());
            Tables.Add(new ProductParametersDataTable());
            Tables.Add(new ProductParameterValuesDataTable());
            Tables.Add(new ParameterScopeDataTable());
            Tables.Add(new ParameterRegistryConditionsDataTable());
            Tables.Add(new ParameterServerConfigConditionsDataTable());
        }

        public FamiliesDataTable Families => (FamiliesDataTable)Tables["Families"];
        public ApplicationsDataTable Applications => (ApplicationsDataTable)Tables["Applications"];
        public ApplicationDependenciesDataTable ApplicationDependencies => (ApplicationDependenciesDataTable)Tables["ApplicationDependencies"];
        public FamilyPhasesDataTable FamilyPhases => (FamilyPhasesDataTable)Tables["FamilyPhases"];
        public ProductParametersDataTable ProductParameters => (ProductParametersDataTable)Tables["ProductParameters"];
        public ProductParameterValuesDataTable ProductParameterValues => (ProductParameterValuesDataTable)Tables["ProductParameterValues"];
        public ParameterScopeDataTable ParameterScope => (ParameterScopeDataTable)Tables["ParameterScope"];
        public ParameterRegistryConditionsDataTable ParameterRegistryConditions => (ParameterRegistryConditionsDataTable)Tables["ParameterRegistryConditions"];
        public ParameterServerConfigConditionsDataTable ParameterServerConfigConditions => (ParameterServerConfigConditionsDataTable)Tables["ParameterServerConfigConditions"];

        public class FamiliesDataTable : TypedTable<DataRow>
        {
            public FamiliesDataTable() : base("Families", "Family", "Line", "FamilyDescription", "LineDescription") { }
        }

        /// <summary>
        /// This is not the same table as AppList.Applications. It shares the name but has five
        /// columns, with CultureID and Name in place of the version fields.
        /// </summary>
        public class ApplicationsDataTable : TypedTable<DataRow>
        {
            public ApplicationsDataTable() : base("Applications", "Family", "Line", "Application", "CultureID", "Name") { }
        }

        public class ApplicationDependenciesDataTable : TypedTable<ApplicationDependenciesRow>
        {
            public ApplicationDependenciesDataTable() : base("ApplicationDependencies", "Family", "Application", "DependentFamily", "DependentApplication") { }

            /// <summary>
            /// Makes the table create ApplicationDependenciesRow objects, the type that the
            /// TypedTable indexer and enumerator cast every row to. Without this override, casting
            /// a plain DataRow would fail.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new ApplicationDependenciesRow(builder);
            }
        }

        public class ApplicationDependenciesRow : DataRow
        {
            /// <summary>
            /// The constructor is internal, so rows of this type are made only through the table's
            /// row builder within this assembly.
            /// </summary>
            internal ApplicationDependenciesRow(DataRowBuilder builder) : base(builder) { }
        }

        public class FamilyPhasesDataTable : TypedTable<DataRow>
        {
            public FamilyPhasesDataTable() : base("FamilyPhases", "Family", "Line")
            {
                // Typed columns come after the base string columns, so the order is Family, Line,
                // PhaseMinor, AllowFirstInstallation.
                Columns.Add("PhaseMinor", typeof(int));
                Columns.Add("AllowFirstInstallation", typeof(bool));
            }
        }

        public class ProductParametersDataTable : TypedTable<DataRow>
        {
            public ProductParametersDataTable() : base("ProductParameters", "ID", "ParameterID", "Family", "Line", "Application",
                "DefaultValue", "SelectedValue", "ParameterName", "ParameterDescription", "CustomAction")
            {
                Columns.Add("VisibleInInterface", typeof(bool));
                Columns.Add("DisplayOrder", typeof(int));
                Columns.Add("ParameterType", typeof(string));
            }

            /// <summary>
            /// Takes the thirteen values in column order: ten strings, then VisibleInInterface,
            /// DisplayOrder and ParameterType. Rows.Add matches values by position, so reordering
            /// either the parameters or the columns puts values in the wrong column.
            /// </summary>
            public DataRow AddProductParametersRow(string id, string parameterID, string family, string line, string application,
                string defaultValue, string selectedValue, string parameterName, string parameterDescription, string customAction,
                bool visibleInInterface, int displayOrder, string parameterType)
            {
                return AddRow(id, parameterID, family, line, application, defaultValue, selectedValue, parameterName,
                    parameterDescription, customAction, visibleInInterface, displayOrder, parameterType);
            }
        }

        public class ProductParameterValuesDataTable : TypedTable<DataRow>
        {
            public ProductParameterValuesDataTable() : base("ProductParameterValues", "ParameterID", "Family", "Line", "Application", "ParameterValue", "ParameterAlias") { }
        }

        public class ParameterScopeDataTable : TypedTable<DataRow>
        {
            /// <summary>
            /// Five string columns, and AddParameterScopeRow passes its arguments in the same
            /// order.
            /// </summary>
            public ParameterScopeDataTable() : base("ParameterScope", "ParameterID", "Family", "Line", "Application", "InstallationType") { }

            public DataRow AddParameterScopeRow(string parameterID, string family, string line, string application, string installationType)
            {
                return AddRow(parameterID, family, line, application, installationType);
            }
        }

        public class ParameterRegistryConditionsDataTable : TypedTable<DataRow>
        {
            /// <summary>
            /// Shares the ParameterID, Family, Line and Application key columns with the other
            /// parameter tables. All eight columns are strings.
            /// </summary>
            public ParameterRegistryConditionsDataTable() : base("ParameterRegistryConditions", "ParameterID", "Family", "Line", "Application",
                "RegistryKey", "RegistryValue", "Condition", "ReferenceValue") { }
        }

        public class ParameterServerConfigConditionsDataTable : TypedTable<DataRow>
        {
            /// <summary>
            /// Built like the registry conditions table, but with ServerConfigurationKey in place
            /// of RegistryKey and RegistryValue, giving seven string columns.
            /// </summary>
            public ParameterServerConfigConditionsDataTable() : base("ParameterServerConfigConditions", "ParameterID", "Family", "Line", "Application",
                "ServerConfigurationKey", "Condition", "ReferenceValue") { }
        }
    }
}
