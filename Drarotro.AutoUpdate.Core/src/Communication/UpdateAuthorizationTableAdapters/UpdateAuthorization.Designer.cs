namespace Drarotro.AutoUpdate.Core.Communication.UpdateAuthorizationTableAdapters {
    public class UpdateAuthorization {
        public UpdateAuthorization() {}
    }
}
