namespace GraphComponent.Resources {
    /// <summary>
    ///   Класс ресурса со строгой типизацией для поиска локализованных строк и т.д.
    /// </summary>
    // Этот класс создан автоматически классом StronglyTypedResourceBuilder
    // с помощью такого средства, как ResGen или Visual Studio.
    // Чтобы добавить или удалить член, измените файл .ResX и снова запустите ResGen
    // с параметром /str или перестройте свой проект VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class GraphRes {
        
        /// <summary>
        /// This manager is separate from the Properties.Resources one and reads only the GraphRes
        /// resources.
        /// </summary>
        private static global::System.Resources.ResourceManager resourceMan;
        
        /// <summary>
        /// While null, lookups follow the thread's CurrentUICulture.
        /// </summary>
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        /// <summary>
        /// No instance is needed because every member is static.
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal GraphRes() {
        }
        
        /// <summary>
        ///   Возвращает кэшированный экземпляр ResourceManager, используемый этим классом.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    // The base name is fixed here and does not follow the folder holding the
                    // .resx. It must match the embedded name, or every string getter throws
                    // MissingManifestResourceException.
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("GraphComponent.Resources.GraphRes", typeof(GraphRes).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Перезаписывает свойство CurrentUICulture текущего потока для всех
        ///   обращений к ресурсу с помощью этого класса ресурса со строгой типизацией.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                // The field is static, so this affects every later style lookup on every thread.
                resourceCulture = value;
            }
        }
        
        /// <summary>
        /// Every style entry below follows the same pattern. Add new ones through the .resx and
        /// regeneration, because hand edits here are overwritten.
        /// </summary>
        internal static string GraphBackBrush {
            get {
                // Returns the raw text under the key, or null if the key is absent. GetString
                // throws InvalidOperationException when the entry is not a string.
                return ResourceManager.GetString("GraphBackBrush", resourceCulture);
            }
        }
        
        internal static string GraphGridBrush {
            get {
                // Values come back as text only. Nothing here checks that they describe a usable
                // brush, pen or font.
                return ResourceManager.GetString("GraphGridBrush", resourceCulture);
            }
        }
        
        internal static string GraphSignalForePen {
            get {
                // A satellite assembly for the current culture may override the value. Keys
                // missing there fall back to the neutral resources.
                return ResourceManager.GetString("GraphSignalForePen", resourceCulture);
            }
        }
        
        internal static string HeaderActiveBorderPen {
            get {
                return ResourceManager.GetString("HeaderActiveBorderPen", resourceCulture);
            }
        }
        
        internal static string HeaderBackBrush {
            get {
                return ResourceManager.GetString("HeaderBackBrush", resourceCulture);
            }
        }
        
        internal static string HeaderBorderPen {
            get {
                return ResourceManager.GetString("HeaderBorderPen", resourceCulture);
            }
        }
        
        internal static string HeaderCaptionFont {
            // Key names match the property names exactly, and the lookup is case-sensitive.
            get {
                return ResourceManager.GetString("HeaderCaptionFont", resourceCulture);
            }
        }
        
        internal static string HeaderTextBrush {
            get {
                return ResourceManager.GetString("HeaderTextBrush", resourceCulture);
            }
        }
        
        internal static string HeaderValueFont {
            get {
                return ResourceManager.GetString("HeaderValueFont", resourceCulture);
            }
        }
        
        internal static string MarkerBackBrush {
            get {
                return ResourceManager.GetString("MarkerBackBrush", resourceCulture);
            }
        }
        
        internal static string MarkerFont {
            get {
                return ResourceManager.GetString("MarkerFont", resourceCulture);
            }
        }
        
        internal static string MarkerForePen {
            get {
                return ResourceManager.GetString("MarkerForePen", resourceCulture);
            }
        }
        
        internal static string MeasToolBackBrush {
            get {
                return ResourceManager.GetString("MeasToolBackBrush", resourceCulture);
            }
        }
        
        internal static string MeasToolCursorFont {
            get {
                return ResourceManager.GetString("MeasToolCursorFont", resourceCulture);
            }
        }
        
        internal static string MeasToolForePen {
            get {
                return ResourceManager.GetString("MeasToolForePen", resourceCulture);
            }
        }
        
        internal static string MeasToolTextFont {
            get {
                return ResourceManager.GetString("MeasToolTextFont", resourceCulture);
            }
        }
        
        internal static string SelectionBackBrush {
            get {
                return ResourceManager.GetString("SelectionBackBrush", resourceCulture);
            }
        }
        
        internal static string SelectionForePen {
            get {
                return ResourceManager.GetString("SelectionForePen", resourceCulture);
            }
        }
        
        internal static string SightPointActivePen {
            // There is no caching here, so every read goes through ResourceManager.
            get {
                return ResourceManager.GetString("SightPointActivePen", resourceCulture);
            }
        }
        
        internal static string XAxisBackBrush {
            get {
                return ResourceManager.GetString("XAxisBackBrush", resourceCulture);
            }
        }
        
        internal static string XAxisLabelsFont {
            get {
                return ResourceManager.GetString("XAxisLabelsFont", resourceCulture);
            }
        }
        
        internal static string XAxisLabelsForePen {
            get {
                return ResourceManager.GetString("XAxisLabelsForePen", resourceCulture);
            }
        }
        
        internal static string XAxisNameBrush {
            get {
                return ResourceManager.GetString("XAxisNameBrush", resourceCulture);
            }
        }
        
        internal static string XAxisNameFont {
            get {
                return ResourceManager.GetString("XAxisNameFont", resourceCulture);
            }
        }
        
        internal static string XAxisScaleMajorBrush {
            get {
                return ResourceManager.GetString("XAxisScaleMajorBrush", resourceCulture);
            }
        }
        
        internal static string XAxisScaleMajorFont {
            get {
                return ResourceManager.GetString("XAxisScaleMajorFont", resourceCulture);
            }
        }
        
        internal static string XAxisScaleMinorBrush {
            get {
                return ResourceManager.GetString("XAxisScaleMinorBrush", resourceCulture);
            }
        }
        
        internal static string XAxisScaleMinorFont {
            get {
                return ResourceManager.GetString("XAxisScaleMinorFont", resourceCulture);
            }
        }
        
        internal static string XAxisScalePen {
            get {
                return ResourceManager.GetString("XAxisScalePen", resourceCulture);
            }
        }
        
        internal static string YAxisBackBrush {
            get {
                return ResourceManager.GetString("YAxisBackBrush", resourceCulture);
            }
        }
        
        internal static string YAxisGroupBrush {
            get {
                return ResourceManager.GetString("YAxisGroupBrush", resourceCulture);
            }
        }
        
        internal static string YAxisNameFont {
            get {
                return ResourceManager.GetString("YAxisNameFont", resourceCulture);
            }
        }
        
        internal static string YAxisScaleFont {
            get {
                return ResourceManager.GetString("YAxisScaleFont", resourceCulture);
            }
        }
        
        internal static string YAxisScalePen {
            get {
                return ResourceManager.GetString("YAxisScalePen", resourceCulture);
            }
        }
    }
}
