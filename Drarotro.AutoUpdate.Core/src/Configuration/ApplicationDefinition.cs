using System.Collections.Generic;
using System.Xml.Serialization;
using System.ComponentModel;
using Drarotro.Hesiod.Core.Globalization;
using System.Globalization;

namespace Drarotro.AutoUpdate.Core.Configuration
{
    /// <summary>
    /// After the parameterless constructor, the description dictionaries and ExtendedProperties are
    /// null and Version reads "0.0.0" until values are assigned.
    /// </summary>
    [System.Serializable]
    public class ApplicationDefinition
    {

        /// <summary>
        /// Contrutor sem parametros
        /// </summary>
        public ApplicationDefinition()
        {           
        }

        /// <summary>
        /// Construtor
        /// </summary>
        /// <param name="sFamily"> Família </param>
        /// <param name="sApplication"> Aplicação </param>
        /// <param name="sLine"> Linha </param>
        /// <param name="sProductID"> Id do produto </param>
        /// <param name="sVersion"> Versão no formato <major>.<minor>.<revision> e.g.: 9.0.2 </param>
        public ApplicationDefinition(string sFamily, string sApplication, string sLine, string sProductID, string sVersion)
        {
            this.Family         = sFamily;
            this.Application    = sApplication;
            this.Line           = sLine;
            this.ProductID      = sProductID;
            // Goes through ParseVersion, so sVersion must hold three numeric parts or the
            // constructor throws.
            this.Version        = sVersion;
        }

        /// <summary>
        /// Construtor
        /// </summary>
        /// <param name="sFamily"> Família </param>
        /// <param name="sApplication"> Aplicação </param>
        /// <param name="sLine"> Linha </param>
        /// <param name="sProductID"> Id do produto </param>
        /// <param name="iMajor"> Numero maior da versão</param>
        /// <param name="iMinor"> Numero menor da versão </param>
        /// <param name="iRevision"> Numero da revisão </param>
        public ApplicationDefinition(string sFamily, string sApplication, string sLine, string sProductID, int iMajor, int iMinor, int iRevision)
        {
            this.Family = sFamily;
            this.Application = sApplication;
            this.Line = sLine;
            this.ProductID = sProductID;
            // Sets the numbers directly, so no version string is parsed or checked.
            this.Major = iMajor;
            this.Minor = iMinor;
            this.Revision = iRevision;
        }

        /// <summary>
        /// Obtém a familia
        /// </summary>
        public string Family { get; set; }

        /// <summary>
        /// Obtém a linha
        /// </summary>
        public string Line { get; set; }

        /// <summary>
        /// Obtém/Define a aplicação
        /// </summary>
        public string Application { get; set; }

        /// <summary>
        /// Obtém/Define o ficheiro de actualização relativo a esta aplicação
        /// </summary>
        public string RelativePackagePath { get; set; }

        /// <summary>
        /// Obtém/Define o ficheiro de actualização, em modo dayrelease, relativo a esta aplicação
        /// </summary>
        public string RelativeDayReleasePackagePath { get; set; }

        /// <summary>
        /// Obtém/Define se a actualização foi um repair ou não
        /// </summary>
        public InstallTypeEnum InstallType { get; set; }

        /// <summary>
        /// Obtém/Define o conector associado a esta aplicação
        /// </summary>
        public string Connector { get; set; }

        /// <summary>
        /// Obtém/Define o identificador de produto
        /// </summary>
        public string ProductID { get; set; }

        /// <summary>
        /// Obtém o maior da versão
        /// </summary>
        public int Major { get; set; }

        /// <summary>
        /// Obtém o menor da versão
        /// </summary>
        public int Minor { get; set; }

        /// <summary>
        /// Obtém a versão
        /// </summary>
        public string Version {
            get
            {
                // Built from the three numbers on every read and never stored, so leading zeros
                // are lost: setting "09.00.02" reads back as "9.0.2".
                return Major + "." + Minor + "." + Revision;
            }
            set
            {
                // Sets Major, Minor and Revision in that order, so if a later part fails to parse,
                // the earlier ones keep their new values.
                ParseVersion(value);
            }
        }

        /// <summary>
        /// Obtém a indicação se a aplicação foi carregada do registry ou não
        /// </summary>
        public bool LoadedFromRegistry { get; set; }

        /// <summary>
        /// Obtém a revisão
        /// </summary>
        public int Revision { get; set; }

        /// <summary>
        /// Obtém ou define o flag que indica se esta aplicação é para actualizar ou não
        /// </summary>
        public bool Update { get; set; }

        /// <summary>
        /// Obtém/Define o diretorio do common files
        /// </summary>
        public string CommonFiles { get; set; }


        /// <summary>
        /// Init dir dos clients
        /// </summary>
        public string InstallDir { get; set; }


        /// <summary>
        /// Obtém/Define propriedades adicional da aplicação
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public Dictionary<string, string> ExtendedProperties { get; set; }

        /// <summary>
        /// Descrição da família em várias cultures
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public Dictionary<string, string> FamilyDescription { get; set; }

        /// <summary>
        /// Descrição da linha em várias cultures
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public Dictionary<string, string> LineDescription { get; set; }

        /// <summary>
        /// Obtém a indicação se aplicação foi carregada com erro quando foi feita a leitura do registry.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public bool LoadedWithError { get; set; }

        /// <summary>
        /// Obter a descrição da família de acordo com a cultura presente.<br/>
        /// Se a cultura não existir é retornada a descrição em português caso esta exista, caso contrário retorna string.Empty
        /// </summary>
        /// <returns></returns>
        public string GetFamilyDescription()
        {
            if (this.FamilyDescription != null)
            {
                // Keys are the current culture's LCID written as invariant decimal text. If that
                // key is missing, the Portuguese key is tried before the fixed AWS300 name below.
                if (this.FamilyDescription.ContainsKey(GlobalizationHelper.GetCurrentCultureLcid(false).ToString(CultureInfo.InvariantCulture)))
                {
                    return this.FamilyDescription[GlobalizationHelper.GetCurrentCultureLcid(false).ToString(CultureInfo.InvariantCulture)];
                }
                else if (this.FamilyDescription.ContainsKey("2070"))
                {
                    return this.FamilyDescription["2070"];
                }
            }

            // Reached only when the dictionary is null or has neither key. The comparison is
            // case-sensitive, and a null Family throws here.
            if (this.Family.Equals("AWS300"))
            {
                return "Windows Services v3.0";
            }

            return string.Empty;
        }

        /// <summary>
        /// Obter a descrição da linha de acordo com a cultura presente.<br/>
        /// Se a cultura não existir é retornada a descrição em português caso esta exista, caso contrário retorna string.Empty
        /// </summary>
        /// <returns></returns>
        public string GetLineDescription()
        {

            if (this.LineDescription != null)
            {
                // Same lookup order as GetFamilyDescription: current culture, then Portuguese,
                // then the fixed AWS300 name.
                if (this.LineDescription.ContainsKey(GlobalizationHelper.GetCurrentCultureLcid(false).ToString(CultureInfo.InvariantCulture)))
                {
                    return this.LineDescription[GlobalizationHelper.GetCurrentCultureLcid(false).ToString(CultureInfo.InvariantCulture)];
                }
                else if (this.LineDescription.ContainsKey("2070"))
                {
                    return this.LineDescription["2070"];
                }
            }

            // Tests Family, not Line, so every line of the AWS300 family that has no description
            // gets this name.
            if (this.Family.Equals("AWS300"))
            {
                return "EXECUTIVE";
            }

            return string.Empty;
        }

        //--------------------------------------------------------------------------------------
        /// <summary>
        /// Faz o parse String da versão
        /// </summary>
        /// <param name="sVersion"> Versão no formato [maior].[menor].[revisão] </param>
        //--------------------------------------------------------------------------------------
        private void ParseVersion(string sVersion)
        {
            string[] versionParts = sVersion.Split('.');

            this.Major      = int.Parse(versionParts[0]);
            this.Minor      = int.Parse(versionParts[1]);
            this.Revision   = int.Parse(versionParts[2]);
        }

    }

}
