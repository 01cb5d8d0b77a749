namespace Generators.Properties {
    using System;

    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc. The keys built at
    ///   run time (Generator_*, ChannelStatus_*, SyncMode_*, TriggerSource_*, SignalProviders_*) are
    ///   read through ResourceManager.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resources {

        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }

        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Generators.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Config.json.
        /// </summary>
        public static string App_ConfigFile {
            get {
                return ResourceManager.GetString("App_ConfigFile", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to {0} is not calibrated. Calibrate it now?.
        /// </summary>
        public static string Channel_AskCalibration {
            get {
                return ResourceManager.GetString("Channel_AskCalibration", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Calibration failed.
        /// </summary>
        public static string Channel_CalibrationError {
            get {
                return ResourceManager.GetString("Channel_CalibrationError", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to {0} ({1}).
        /// </summary>
        public static string Channel_FullName {
            get {
                return ResourceManager.GetString("Channel_FullName", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Channel {0}.
        /// </summary>
        public static string Channel_Name {
            get {
                return ResourceManager.GetString("Channel_Name", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to No device selected.
        /// </summary>
        public static string DeviceInfoControl_NotSelected {
            get {
                return ResourceManager.GetString("DeviceInfoControl_NotSelected", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Hz.
        /// </summary>
        public static string FreqCounterFrame_Hz {
            get {
                return ResourceManager.GetString("FreqCounterFrame_Hz", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to s.
        /// </summary>
        public static string FreqCounterFrame_S {
            get {
                return ResourceManager.GetString("FreqCounterFrame_S", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Frequency counter.
        /// </summary>
        public static string FreqCounterFrame_Title {
            get {
                return ResourceManager.GetString("FreqCounterFrame_Title", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to {0} ({1}).
        /// </summary>
        public static string Generator_FullName {
            get {
                return ResourceManager.GetString("Generator_FullName", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Generators.
        /// </summary>
        public static string MainWindow_Title {
            get {
                return ResourceManager.GetString("MainWindow_Title", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Generator.
        /// </summary>
        public static string Menu_Generator {
            get {
                return ResourceManager.GetString("Menu_Generator", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Another channel.
        /// </summary>
        public static string StartSource_AnotherChanStart {
            get {
                return ResourceManager.GetString("StartSource_AnotherChanStart", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to External.
        /// </summary>
        public static string StartSource_ExternalStart {
            get {
                return ResourceManager.GetString("StartSource_ExternalStart", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Internal.
        /// </summary>
        public static string StartSource_InternalStart {
            get {
                return ResourceManager.GetString("StartSource_InternalStart", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Trigger.
        /// </summary>
        public static string StartSource_TriggerStart {
            get {
                return ResourceManager.GetString("StartSource_TriggerStart", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to The sync level is not found.
        /// </summary>
        public static string TrigInFrame_FindError {
            get {
                return ResourceManager.GetString("TrigInFrame_FindError", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Trigger input.
        /// </summary>
        public static string TrigInFrame_Title {
            get {
                return ResourceManager.GetString("TrigInFrame_Title", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Trigger output.
        /// </summary>
        public static string TrigOutFrame_Title {
            get {
                return ResourceManager.GetString("TrigOutFrame_Title", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Increment.
        /// </summary>
        public static string ValueBox_Increment {
            get {
                return ResourceManager.GetString("ValueBox_Increment", resourceCulture);
            }
        }
    }
}
