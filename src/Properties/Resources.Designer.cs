namespace CaptureMe.Properties {
    
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal Resources() {
        }
        
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("CaptureMe.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }
        
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string EmailFailed {
            get {
                return ResourceManager.GetString("EmailFailed", resourceCulture);
            }
        }
        
        internal static string EmailSent {
            get {
                return ResourceManager.GetString("EmailSent", resourceCulture);
            }
        }
        
        internal static string GenVideoFailed {
            get {
                return ResourceManager.GetString("GenVideoFailed", resourceCulture);
            }
        }
        
        internal static string Landscape {
            get {
                return ResourceManager.GetString("Landscape", resourceCulture);
            }
        }
        
        internal static string MaxMacAddress {
            get {
                return ResourceManager.GetString("MaxMacAddress", resourceCulture);
            }
        }
        
        internal static string NoCamera {
            get {
                return ResourceManager.GetString("NoCamera", resourceCulture);
            }
        }
        
        internal static string NoMacAddress {
            get {
                return ResourceManager.GetString("NoMacAddress", resourceCulture);
            }
        }
        
        internal static string NotSupportedProductKey {
            get {
                return ResourceManager.GetString("NotSupportedProductKey", resourceCulture);
            }
        }
        
        internal static string PlayVideoFailed {
            get {
                return ResourceManager.GetString("PlayVideoFailed", resourceCulture);
            }
        }
        
        internal static string Portrait {
            get {
                return ResourceManager.GetString("Portrait", resourceCulture);
            }
        }
        
        internal static string PrintFailed {
            get {
                return ResourceManager.GetString("PrintFailed", resourceCulture);
            }
        }
        
        internal static string QRCodeFailed {
            get {
                return ResourceManager.GetString("QRCodeFailed", resourceCulture);
            }
        }
        
        internal static string RegisterFailed {
            get {
                return ResourceManager.GetString("RegisterFailed", resourceCulture);
            }
        }
        
        internal static string SaveFailed {
            get {
                return ResourceManager.GetString("SaveFailed", resourceCulture);
            }
        }
        
        internal static string SaveSucceeded {
            get {
                return ResourceManager.GetString("SaveSucceeded", resourceCulture);
            }
        }
        
        internal static string SnapshotFailed {
            get {
                return ResourceManager.GetString("SnapshotFailed", resourceCulture);
            }
        }
        
        internal static string TimeLeft {
            get {
                return ResourceManager.GetString("TimeLeft", resourceCulture);
            }
        }
        
        internal static string UnsupportedCamera {
            get {
                return ResourceManager.GetString("UnsupportedCamera", resourceCulture);
            }
        }
        
        internal static string UploadFailed {
            get {
                return ResourceManager.GetString("UploadFailed", resourceCulture);
            }
        }
    }
}
