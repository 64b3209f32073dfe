namespace Drarotro.Platform.WebInstaller.Core.Properties {
    using System;
    
    
    /// <summary>
    ///   A classe de recurso de tipo estrongo para pesquisar cadeias de caracteres localizadas etc.
    /// </summary>
    // Esta classe foi gerada automaticamente pela classe StronglyTypedResourceBuilder
    // através de uma ferramenta como ResGen ou Visual Studio.
    // Para adicionar ou remover um associado, edite o arquivo .ResX e execute ResGen novamente
    // com a opção /str, ou recrie o projeto do VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   Retorna a instância de ResourceManager armazenada em cache utilizada por essa classe.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Drarotro.Platform.WebInstaller.Core.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Substitui a propriedade CurrentUICulture do thread atual para todas as
        ///   pesquisas de recursos que utilizam essa classe de recurso de tipo estrongo.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Windows Azure (Applicational Website).
        /// </summary>
        internal static string RES_AWSName {
            get {
                return ResourceManager.GetString("RES_AWSName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a A procurar applicacoes disponíveis... Pedimos paciência e que aguarde enquanto analisamos o que se encontra disponível para instalar ou actualizar.
        /// </summary>
        internal static string RES_CheckForAvailableApplications {
            get {
                return ResourceManager.GetString("RES_CheckForAvailableApplications", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Couldn&apos;t create the directory &apos;{0}\&apos; (error {1}).
        /// </summary>
        internal static string RES_CheckForSetupErrors_CouldntCreateDirectory {
            get {
                return ResourceManager.GetString("RES_CheckForSetupErrors_CouldntCreateDirectory", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Dialog boxes out of order.
        /// </summary>
        internal static string RES_CheckForSetupErrors_DialogBoxOutOfOrder {
            get {
                return ResourceManager.GetString("RES_CheckForSetupErrors_DialogBoxOutOfOrder", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Error installing &apos;{0}&apos;.
        /// </summary>
        internal static string RES_CheckForSetupErrors_ErrorInstallingApplication {
            get {
                return ResourceManager.GetString("RES_CheckForSetupErrors_ErrorInstallingApplication", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a A file &apos;{0}&apos;, required by the function, couldn&apos;t be found (error {1}).
        /// </summary>
        internal static string RES_CheckForSetupErrors_FileNotFound {
            get {
                return ResourceManager.GetString("RES_CheckForSetupErrors_FileNotFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Impossible to access directory &apos;{0}\&apos; (error {1}).
        /// </summary>
        internal static string RES_CheckForSetupErrors_ImpossibleToAccessDirectory {
            get {
                return ResourceManager.GetString("RES_CheckForSetupErrors_ImpossibleToAccessDirectory", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Impossible to write file &apos;{0}&apos; (error {1}).
        /// </summary>
        internal static string RES_CheckForSetupErrors_ImpossibleToWriteFile {
            get {
                return ResourceManager.GetString("RES_CheckForSetupErrors_ImpossibleToWriteFile", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Impossible to write log file (error {0}).
        /// </summary>
        internal static string RES_CheckForSetupErrors_ImpossibleToWriteLog {
            get {
                return ResourceManager.GetString("RES_CheckForSetupErrors_ImpossibleToWriteLog", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a The information for function &apos;{0}&apos; couldn&apos;t be found in response file (error {1}).
        /// </summary>
        internal static string RES_CheckForSetupErrors_InfoNotFoundInISSFile {
            get {
                return ResourceManager.GetString("RES_CheckForSetupErrors_InfoNotFoundInISSFile", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Error in response file section [Inputs] ({0}) - mode not valid (error {1}).
        /// </summary>
        internal static string RES_CheckForSetupErrors_InvalidMode {
            get {
                return ResourceManager.GetString("RES_CheckForSetupErrors_InvalidMode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Response file(*.ISS) couldn&apos;t be found in directory path specified by the parameter -f1 (error {0}).
        /// </summary>
        internal static string RES_CheckForSetupErrors_InvalidResponseFilePath {
            get {
                return ResourceManager.GetString("RES_CheckForSetupErrors_InvalidResponseFilePath", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a The function requires data inputs in a specific format, but not found a valid dataformat (&apos;{0}&apos; is not valid for this function.); (Error {1}).
        /// </summary>
        internal static string RES_CheckForSetupErrors_InvalidTypeData {
            get {
                return ResourceManager.GetString("RES_CheckForSetupErrors_InvalidTypeData", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a A function received an invalid value for one of the function&apos;s internal variables (&apos;{0}&apos; is not valid for this function). (Error {1}).
        /// </summary>
        internal static string RES_CheckForSetupErrors_InvalidTypeList {
            get {
                return ResourceManager.GetString("RES_CheckForSetupErrors_InvalidTypeList", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Out of memory to install the &apos;{0}&apos; (error {1}).
        /// </summary>
        internal static string RES_CheckForSetupErrors_OutOfMemoryToInstall {
            get {
                return ResourceManager.GetString("RES_CheckForSetupErrors_OutOfMemoryToInstall", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Unknow error ({0}) during install of &apos;{1}&apos;.
        /// </summary>
        internal static string RES_CheckForSetupErrors_UnknowErrorDuringInstall {
            get {
                return ResourceManager.GetString("RES_CheckForSetupErrors_UnknowErrorDuringInstall", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a O ficheiro {0} ({1}), descarregado, não pode ser validado. 
        ///A instalação não continua.
        ///Por favor tente novamente.Se o problema persistir , contacte o seu administrador..
        /// </summary>
        internal static string RES_CheckSumFailedAfterDownload {
            get {
                return ResourceManager.GetString("RES_CheckSumFailedAfterDownload", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a DeploymentCenter WebInstaller.
        /// </summary>
        internal static string RES_DCClientName {
            get {
                return ResourceManager.GetString("RES_DCClientName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a DeploymentCenter.
        /// </summary>
        internal static string RES_DCName {
            get {
                return ResourceManager.GetString("RES_DCName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Download do Módulo [{0}] concluído.
        /// </summary>
        internal static string RES_DownloadedModule {
            get {
                return ResourceManager.GetString("RES_DownloadedModule", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Download para o Módulo [{0}] iniciado.
        /// </summary>
        internal static string RES_DownloadingModule {
            get {
                return ResourceManager.GetString("RES_DownloadingModule", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Erro.
        /// </summary>
        internal static string RES_Error {
            get {
                return ResourceManager.GetString("RES_Error", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Instalação de &apos;{0}&apos; bloqueada pelo utilizador.
        /// </summary>
        internal static string RES_InstallBlockedEvent {
            get {
                return ResourceManager.GetString("RES_InstallBlockedEvent", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Instalação bloqueada pelo utilizador.
        /// </summary>
        internal static string RES_InstallBlockedLog {
            get {
                return ResourceManager.GetString("RES_InstallBlockedLog", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Falhou.
        /// </summary>
        internal static string RES_InstallFailed {
            get {
                return ResourceManager.GetString("RES_InstallFailed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Instalação de &apos;{0}&apos; falhou: {1}.
        /// </summary>
        internal static string RES_InstallFailedDetail {
            get {
                return ResourceManager.GetString("RES_InstallFailedDetail", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Concluído.
        /// </summary>
        internal static string RES_InstallFinished {
            get {
                return ResourceManager.GetString("RES_InstallFinished", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Instalação de &apos;{0}&apos; concluída com sucesso.
        /// </summary>
        internal static string RES_InstallFinishedDetail {
            get {
                return ResourceManager.GetString("RES_InstallFinishedDetail", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Instalação do Módulo &apos;{0}&apos; iniciada.
        /// </summary>
        internal static string RES_InstallingModule {
            get {
                return ResourceManager.GetString("RES_InstallingModule", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a A instalar...
        /// </summary>
        internal static string RES_InstallingWorkstationModule {
            get {
                return ResourceManager.GetString("RES_InstallingWorkstationModule", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Instalação em curso noutra sessão do Web Installer. Saindo...
        /// </summary>
        internal static string RES_InstallInProgress_Log {
            get {
                return ResourceManager.GetString("RES_InstallInProgress_Log", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Instalação em curso.
        /// </summary>
        internal static string RES_InstallInProgressEvent {
            get {
                return ResourceManager.GetString("RES_InstallInProgressEvent", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a A licença não cobre o módulo &apos;{0} - v {1}&apos;.
        ///A instalação não pode continuar.
        ///Por favor consulte o seu administrador..
        /// </summary>
        internal static string RES_LicenseInvalidModule {
            get {
                return ResourceManager.GetString("RES_LicenseInvalidModule", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a A licença não cobre o produto &apos;{0}&apos;.
        ///A instalação não pode continuar.
        ///Por favor consulte o seu administrador..
        /// </summary>
        internal static string RES_LicenseInvalidProduct {
            get {
                return ResourceManager.GetString("RES_LicenseInvalidProduct", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Pesquisa de Applicações concluída.
        /// </summary>
        internal static string RES_LoadingAvailableApplications {
            get {
                return ResourceManager.GetString("RES_LoadingAvailableApplications", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a WebInstaller New Session.
        /// </summary>
        internal static string RES_LogInit {
            get {
                return ResourceManager.GetString("RES_LogInit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Não foi possivel descarregar actualização do executável do instalador.
        ///Por favor tente novamente. Se o problema persistir por favor verifique se tem acesso á rede e repositório para descarregar as actualizações ou contacte o suporte técnico..
        /// </summary>
        internal static string RES_NewSetupVersionDownloadFailed {
            get {
                return ResourceManager.GetString("RES_NewSetupVersionDownloadFailed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a A obter meta informação dos serviços... Pedimos paciência e que aguarde enquanto obtemos a meta informação dos serviços disponíveis..
        /// </summary>
        internal static string RES_ObtainingServiceMetadata {
            get {
                return ResourceManager.GetString("RES_ObtainingServiceMetadata", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a A obter actualizações... Pedimos paciência e que aguarde enquanto obtemos a listagem de actualizações disponíveis..
        /// </summary>
        internal static string RES_ObtainingUpdates {
            get {
                return ResourceManager.GetString("RES_ObtainingUpdates", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a A preparar lista de Serviços... Pedimos paciência e que aguarde enquanto preparamos os serviços disponíveis..
        /// </summary>
        internal static string RES_PrepareUpdateList {
            get {
                return ResourceManager.GetString("RES_PrepareUpdateList", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Reboot pendente.
        /// </summary>
        internal static string RES_RebootNeeded {
            get {
                return ResourceManager.GetString("RES_RebootNeeded", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Reboot pendente para instalação de &apos;{0}&apos; (corrente utilizador).
        /// </summary>
        internal static string RES_RebootNeededDetail {
            get {
                return ResourceManager.GetString("RES_RebootNeededDetail", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa uma cadeia de caracteres localizada semelhante a Download da lista de actualizações do Servidor... Pedimos paciência e que aguarde enquanto fazemos o download da informação..
        /// </summary>
        internal static string RES_SearchingServer {
            get {
                return ResourceManager.GetString("RES_SearchingServer", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Pesquisa um recurso localizado do tipo System.Byte[].
        /// </summary>
        internal static byte[] robocopy {
            get {
                object obj = ResourceManager.GetObject("robocopy", resourceCulture);
                return ((byte[])(obj));
            }
        }
    }
}
