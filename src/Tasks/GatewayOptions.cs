/*
 * Carries the settings a gateway task receives through Configure.
 */
#region Using

using System.Collections.Generic;

#endregion

namespace SelraNia.EmailGateway.Logic.Tasks {
    /// <summary>
    /// Gateway options
    /// </summary>
    public struct GatewayOptions {
        public string ServerConnection;
        public string ConfigLocation;
        public bool ValidateSender;
        public bool EncryptConfig;
        public string ResponsePhrase;
        public int MaxFailures;
        /// <summary>
        /// Copying the struct copies only this reference, so every copy shares one list.
        /// </summary>
        public IList<string> PluginNames;
    }
}
