namespace GraphComponent {

	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Globalization;

	/// <summary>
	///	Localizable Resources support class.
	/// </summary>
	public class LocalizableResources {

		/// <summary>
		///	An event called when the current culture has been changed.
		/// </summary>
		public delegate void SimpleEvent();

		/// <summary>
		///	An event called when the current culture has been changed.
		/// </summary>
		public static event SimpleEvent OnCultureChanged = null;

		/// <summary>
		///	Current resources culture.
		/// </summary>
		private static CultureInfo _resourceCulture;

		/// <summary>
		///	Resources culture postfix.
		/// </summary>
		private static string _culturePostfix = "";

		/// <summary>
		///	Supported languages.
		/// </summary>
		private static string[] _supportedCultures = {
			"en",
			"de",
			"ru"
		};

		/// <summary>
		///	Resources strings (keys list). Must contain all static 
		///	fields of Resources class this.
		/// </summary>
		private static List<string> _strings = new List<string>(new string[] {
			"GrphCtrl_FitYAxis_Text",
			"GrphCtrl_ZoomToFitY_Text",
			"GrphCtrl_FitAllYAxes_Text",
			"GrphCtrl_AlignYAxes_Text",
			"GrphCtrl_AlignYAxesToGrid_Text",
			"GrphCtrl_SplitAllAxes_Text",
			"GrphCtrl_DefExportFileName",
			"GrphCtrl_FitX_Text",
			"GrphCtrl_XAxis_Home_Text",
			"GrphCtrl_XAxis_End_Text",
			"GrphCtrl_XAxis_RestoreTracking_Text",
			"GrphCtrl_ShowXLabels_Text",
			"GrphCtrl_SightPointIsOrigin_Text",
			"GrphCtrl_ShowSightPoint_Text",
			"GrphCtrl_RemoveSightPoint_Text",
			"GrphCtrl_Menu_SaveAs_Text",
			"GrphCtrl_Menu_PageSetup_Text",
			"GrphCtrl_Menu_PrintPreview_Text",
			"GrphCtrl_Menu_Print_Text",
			"GrphCtrl_Menu_Graphs_Text",
			"GrphCtrl_Menu_Graphs_Tooltip",
			"GrphCtrl_Menu_Filters_Text",
			"GrphCtrl_Menu_Filters_Tooltip",
			"GrphCtrl_Menu_ShowMarkers_Text",
			"GrphCtrl_Menu_ShowXAxisMeasTool_Text",
			"GrphCtrl_Menu_ShowSightPoint_Text",
			"GrphCtrl_SaveFileDlg_Title",
			"GrphCtrlImpl_DefXAxis_Text",
			"GrphCtrlImpl_DefXAxis_Units",
			"GrphCtrlImpl_LoadingData",
			"GrphCtrlImpl_LoadFileFault",
			"Grph_DefName",
			"AxisMeas_MenuItemGoto",
			"AxisMeas_MenuItemRemove",
			"AxisMeas_MenuItemRemoveAll",
			"AxisMeas_MenuItemEdit",
			"AxisMeasToolEditor_Title",
			"AxisMeasToolEditor_Add",
			"AxisMeasToolEditor_Modify",
			"AxisMeasToolEditor_Remove",
			"AxisMeasToolEditor_Relative",
			"AxisUnits_AngleDegree",
			"AxisUnits_AngleRadian",
			"AxisUnits_Days",
			"AxisUnits_Hours",
			"AxisUnits_Minutes",
			"AxisUnits_Seconds",
			"AxisUnits_Tera",
			"AxisUnits_Giga",
			"AxisUnits_Mega",
			"AxisUnits_Kilo",
			"AxisUnits_Milli",
			"AxisUnits_Micro",
			"AxisUnits_Nano",
			"AxisUnits_Pico",
			"AxisUnits_TempCelsius",
			"TblEditCtrl_SaveDlg_FileFormatFilters",
			"TblEditCtrl_SaveDlgFailed_Text",
			"TblEditCtrl_SaveDlgErr_NoData",
			"TblEditCtrl_SaveDlgErr_EmptyTable",
			"TblEditCtrl_SaveDlgErr_SignalInvalidStartTime",
			"TblEditCtrl_OpenDlgFailed_Text",
			"TblEditCtrl_OpenDlgErr_NoData",
			"TblEditCtrl_OpenDlgErr_InvalidPoint",
			"TblEditCtrl_OpenDlgErr_InvalidFileFormat",
			"TblEditCtrl_OpenDlg_FileFormatFilters",
			"TblEditCtrl_OpenDlgErr_NoTimeColumn",
			"TblEditCtrl_PointOverwrite_Caption",
			"TblEditCtrl_PointOverwrite_Text",
			"TblEditCtrl_ClearHiddenGraphs_Text",
			"TblEditCtrl_ClearHiddenGraphs_Caption",
			"TblViewCtrl_ColumnNumber_Text",
			"TblEditCtrl_MnuInsertPoint_Text",
			"TblEditCtrl_MnuDeletePoint_Text",
			"TblEditCtrl_MnuUndo_Text",
			"TblEditCtrl_MnuRedo_Text",
			"TblEditCtrl_MnuNew_Text",
			"TblEditCtrl_MnuNew_Tooltip",
			"TblEditCtrl_MnuClearSignal_Text",
			"TblEditCtrl_MnuImport_Text",
			"TblEditCtrl_MnuImport_Tooltip",
			"TblEditCtrl_MnuImportSignal_Text",
			"TblEditCtrl_MnuExport_Text",
			"TblEditCtrl_MnuExport_Tooltip",
			"TblEditCtrl_MnuExportSignal_Text",
			"TblEditCtrl_MnuSignals_Text",
			"MnuBld_CloseThisMenu_Text",
			"Sig_DbgInfErr_LoadSignalFail",
			"Sig_Err_FileReadError",
			"Sig_Err_IndexerLoadFailed",
			"Sig_Err_LoadSignalFail",
			"Sig_RstrInf_AdditionalRestoredPointsInfo",
			"Sig_RstrErr_CompletelyDamagedIndexer",
			"Sig_RstrErr_EmptySignalFile",
			"Sig_RstrErr_HeaderDamaged",
			"Sig_RstrErr_InvalidDestSignal",
			"Sig_RstrInf_NotRestorablePointsInfo",
			"Sig_RstrWrn_PartlyDamagedIndexer",
			"Sig_RstrInf_SignalRestored",
			"Export_ImageCodecNotFound",
		});

		/// <summary>
		///	Initialized flag.
		/// </summary>
		private static bool _initialized = false;

		/// <summary>
		///	Initialize if need.
		/// </summary>
		private static void CheckInitialized() {

			// Initialization runs only once; every later lookup skips straight to the resource
			// manager.
			if (_initialized == true) {
				return;
			}

			// A postfix that is already set means Culture was assigned before the first lookup,
			// and that choice is kept. Otherwise the calling thread's UI culture at first use is
			// taken.
			if (_culturePostfix.Length == 0) {
				// Goes through the property so the postfix is computed and OnCultureChanged is
				// raised, just as for an explicit assignment.
				Culture = CultureInfo.CurrentUICulture;
			}

			_initialized = true;
		}

		/// <summary>
		///	Get or set culture.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public static CultureInfo Culture {
			get {
				return _resourceCulture;
			}
			set {
				_resourceCulture = value;
				// Any language not in the list falls back to the first entry, so after a set the
				// postfix is never empty. Example: "fr-FR" gives "_en", "de-AT" gives "_de".
				_culturePostfix = "_" + _supportedCultures[0];
				foreach (string c in _supportedCultures) {			
					// Requires a non-null culture. Only the two-letter language part is compared,
					// lowercased, so all regional variants of a language share one resource set.
					if (_resourceCulture.TwoLetterISOLanguageName.ToLowerInvariant() == c) {
						_culturePostfix = "_" + c;
						break;
					}
				}
				// Handlers run synchronously on the setting thread after the postfix has changed,
				// so they can re-read their strings in the new language.
				if (OnCultureChanged != null) {
					OnCultureChanged();
				}
			}
		}

		/// <summary>
		///	Get the Object (any) resource by the specified key.
		/// </summary>
		/// <param name="name">The name of the resource to get.</param>
		public static object GetObject(string name) {	
			CheckInitialized();
			// The lookup key is the base name plus the postfix, e.g. "Grph_DefName" becomes
			// "Grph_DefName_de". Each entry must therefore exist once per supported language. A
			// missing key yields null.
			return Resources.ResGraph.ResourceManager.GetObject(name + _culturePostfix);
		}

		/// <summary>
		///	Get the String resource by the specified key.
		/// </summary>
		/// <param name="name">The name of the resource to get.</param>
		public static string GetString(string name) {			
			CheckInitialized();			
			// Same key scheme as GetObject. ResourceManager returns null when no such entry
			// exists.
			return Resources.ResGraph.ResourceManager.GetString(name + _culturePostfix);			
		}
	}
}
