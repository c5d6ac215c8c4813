#pragma warning disable 1591

namespace Marshal.Integrator.WS_IRepository {
    using System.Diagnostics;
    using System.Web.Services;
    using System.ComponentModel;
    using System.Web.Services.Protocols;
    using System;
    using System.Xml.Serialization;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.34209")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="RepositorySoap", Namespace="http://www.sylebex.com/Marshal/Repository/Publisher/")]
    public partial class Repository : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        private System.Threading.SendOrPostCallback GetMarshalStructureOperationCompleted;
        
        private System.Threading.SendOrPostCallback ListModelInformationOperationCompleted;
        
        private bool useDefaultCredentialsSetExplicitly;
        
        /// <remarks/>
        public Repository() {
            this.Url = global::Marshal.Integrator.Properties.Settings.Default.Marshal_Integrator_WS_IRepository_Repository;
            if ((this.IsLocalFileSystemWebService(this.Url) == true)) {
                this.UseDefaultCredentials = true;
                this.useDefaultCredentialsSetExplicitly = false;
            }
            else {
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        /// <remarks/>
        public new string Url {
            get {
                return base.Url;
            }
            set {
                if (((this.IsLocalFileSystemWebService(base.Url) == true) 
                            && (this.useDefaultCredentialsSetExplicitly == false) 
                            && (this.IsLocalFileSystemWebService(value) == false))) {
                    base.UseDefaultCredentials = false;
                }
                base.Url = value;
            }
        }
        
        /// <remarks/>
        public new bool UseDefaultCredentials {
            get {
                return base.UseDefaultCredentials;
            }
            set {
                base.UseDefaultCredentials = value;
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        /// <remarks/>
        public event GetMarshalStructureCompletedEventHandler GetMarshalStructureCompleted;
        
        /// <remarks/>
        public event ListModelInformationCompletedEventHandler ListModelInformationCompleted;
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.sylebex.com/Marshal/Repository/Publisher/GetMarshalStructure", RequestNamespace="http://www.sylebex.com/Marshal/Repository/Publisher/", ResponseNamespace="http://www.sylebex.com/Marshal/Repository/Publisher/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string GetMarshalStructure(string fileName, string serviceName) {
            object[] results = this.Invoke("GetMarshalStructure", new object[] {
                        fileName,
                        serviceName});
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        public void GetMarshalStructureAsync(string fileName, string serviceName) {
            this.GetMarshalStructureAsync(fileName, serviceName, null);
        }
        
        /// <remarks/>
        public void GetMarshalStructureAsync(string fileName, string serviceName, object userState) {
            if ((this.GetMarshalStructureOperationCompleted == null)) {
                this.GetMarshalStructureOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetMarshalStructureOperationCompleted);
            }
            this.InvokeAsync("GetMarshalStructure", new object[] {
                        fileName,
                        serviceName}, this.GetMarshalStructureOperationCompleted, userState);
        }
        
        private void OnGetMarshalStructureOperationCompleted(object arg) {
            if ((this.GetMarshalStructureCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.GetMarshalStructureCompleted(this, new GetMarshalStructureCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.sylebex.com/Marshal/Repository/Publisher/ListModelInformation", RequestNamespace="http://www.sylebex.com/Marshal/Repository/Publisher/", ResponseNamespace="http://www.sylebex.com/Marshal/Repository/Publisher/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string[] ListModelInformation(string serviceName) {
            object[] results = this.Invoke("ListModelInformation", new object[] {
                        serviceName});
            return ((string[])(results[0]));
        }
        
        /// <remarks/>
        public void ListModelInformationAsync(string serviceName) {
            this.ListModelInformationAsync(serviceName, null);
        }
        
        /// <remarks/>
        public void ListModelInformationAsync(string serviceName, object userState) {
            if ((this.ListModelInformationOperationCompleted == null)) {
                this.ListModelInformationOperationCompleted = new System.Threading.SendOrPostCallback(this.OnListModelInformationOperationCompleted);
            }
            this.InvokeAsync("ListModelInformation", new object[] {
                        serviceName}, this.ListModelInformationOperationCompleted, userState);
        }
        
        private void OnListModelInformationOperationCompleted(object arg) {
            if ((this.ListModelInformationCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.ListModelInformationCompleted(this, new ListModelInformationCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        public new void CancelAsync(object userState) {
            base.CancelAsync(userState);
        }
        
        private bool IsLocalFileSystemWebService(string url) {
            if (((url == null) 
                        || (url == string.Empty))) {
                return false;
            }
            System.Uri wsUri = new System.Uri(url);
            if (((wsUri.Port >= 1024) 
                        && (string.Compare(wsUri.Host, "localHost", System.StringComparison.OrdinalIgnoreCase) == 0))) {
                return true;
            }
            return false;
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.34209")]
    public delegate void GetMarshalStructureCompletedEventHandler(object sender, GetMarshalStructureCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.34209")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class GetMarshalStructureCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal GetMarshalStructureCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public string Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((string)(this.results[0]));
            }
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.34209")]
    public delegate void ListModelInformationCompletedEventHandler(object sender, ListModelInformationCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.34209")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class ListModelInformationCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal ListModelInformationCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public string[] Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((string[])(this.results[0]));
            }
        }
    }
}

#pragma warning restore 1591
