/*
 * Edits a waveform's formula as Lua text with syntax highlighting, and offers built-in examples on
 * further tabs. On OK the text from the active tab becomes the formula, is set on the provider and
 * is test-evaluated. The first error message is shown; when it carries a line number, that line is
 * tinted pink until the text is next edited.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Xml;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Highlighting.Xshd;
using ICSharpCode.AvalonEdit.Rendering;
using GeneratorsLib;

namespace Generators.View
{
	public partial class FormulaEditDialog
	{
		/// <summary>
		/// Runs once per type to load the Lua highlighting definition from an embedded resource and
		/// register it under the name lua for the .lua extension. A missing resource throws here,
		/// before any dialog is created.
		/// </summary>
		static FormulaEditDialog()
		{
			IHighlightingDefinition customHighlighting;
			using (var s = typeof(FormulaEditDialog).Assembly.GetManifestResourceStream("Generators.Resources.lua.xshd"))
			{
				if (s == null)
					throw new InvalidOperationException("Could not find embedded resource");
				using (XmlReader reader = new XmlTextReader(s))
				{
					customHighlighting = HighlightingLoader.Load(reader, HighlightingManager.Instance);
				}
			}
			// and register it in the HighlightingManager
			HighlightingManager.Instance.RegisterHighlighting("lua", new[] { ".lua" }, customHighlighting);
		}

		private readonly LineColorizer _lineColorizer;
		private readonly IFormulaForm waveform;

		public FormulaEditDialog(IFormulaForm provider)
		{
			waveform = provider;
			_lineColorizer = new LineColorizer();
			InitializeComponent();
			InitializeExamples();
			TextEditor.Text = waveform.GetFormula();
		}

		private static string GetTextFromResource(string name)
		{
			using (var stream = typeof(FormulaEditDialog).Assembly.GetManifestResourceStream(name))
			{
				if (stream == null)
					throw new InvalidOperationException("Could not find embedded resource: " + name);
				using (var streamReader = new StreamReader(stream))
				{
					return streamReader.ReadToEnd();
				}
			}
		}

		private void InitializeExamples()
		{
			Example1.Text = GetTextFromResource("Generators.Resources.Examples.Example1.lua");
			Example2.Text = GetTextFromResource("Generators.Resources.Examples.Example2.lua");
			Example3.Text = GetTextFromResource("Generators.Resources.Examples.Example3.lua");
			Help.Text = GetTextFromResource("Generators.Resources.Examples.Help.lua");
		}

		private void ButtonOk_OnClick(object sender, RoutedEventArgs e)
		{
			var formula = TextEditor.Text;
			
			var selectedItem = TabControl.SelectedIndex;
			// Tab 0 is the editor and tabs 1 to 3 hold the examples. The chosen text is copied
			// into the editor so that error highlighting applies to the text that was actually
			// set.
			switch (selectedItem)
			{
				case 1:
					formula = Example1.Text;
					break;
				case 2:
					formula = Example2.Text;
					break;
				case 3:
					formula = Example3.Text;
					break;
			}
			
			TabControl.SelectedIndex = 0;
			TextEditor.Text = formula;
			waveform.SetFormula(formula);

			// The formula is evaluated at ten points, 0.0 to 0.9 in steps of 0.1, and the dialog
			// closes only if none of them reports an error.
			for (int i = 0; i < 10; i++)
			{
				string msg;

				waveform.Evalute(i / 10.0, out msg);
				if (!msg.Equals("no errors"))
				{
					var parts = Regex.Split(msg, @"\[string.*\]\:");
					if (parts.Length > 1)
					{
						msg = parts[1];
						var errorLineNumber = int.Parse(msg.Split(':')[0]);
						_lineColorizer.Line = errorLineNumber;
						TextEditor.TextArea.TextView.LineTransformers.Add(_lineColorizer);
					}

					MessageBox.Show(this, msg, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
					return;
				}
			}
			Close();
		}

		class LineColorizer : DocumentColorizingTransformer
		{
			public int Line { get; set; }

			protected override void ColorizeLine(DocumentLine line)
			{
				// Empty lines are skipped, so an error reported on an empty line shows no tint.
				if (line.Length == 0)
					return;

				if (line.LineNumber != Line)
					return;

				ChangeLinePart(
					line.Offset, line.EndOffset,
					element => { element.TextRunProperties.SetBackgroundBrush(Brushes.LightPink); });
			}
		}

		private void TextEditor_OnTextChanged(object sender, EventArgs e)
		{
			// Any edit removes the tint, because the marked line may no longer match the reported
			// error.
			TextEditor.TextArea.TextView.LineTransformers.Remove(_lineColorizer);
		}
	}
}
