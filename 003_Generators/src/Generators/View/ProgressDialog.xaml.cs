/*
 * Progress window owned by the main window that splits its bar into equal stages. Each NextStage
 * call advances one stage and closes the window after the last one.
 */
using System;
using System.Windows;

namespace Generators.View
{
	public partial class ProgressDialog
	{
		private int _numOfStages = 1;
		private int _currentStage;

		public ProgressDialog()
		{
			InitializeComponent();
			Owner = Application.Current.MainWindow;
		}

		public int NumOfStages
		{
			get
			{
				VerifyAccess();
				return _numOfStages;
			}
			set
			{
				VerifyAccess();
				if (_numOfStages < 1)
					throw new ArgumentOutOfRangeException(nameof(value));
				_numOfStages = value;
			}
		}

		public bool IsIndeterminate
		{
			get => ProgressBar.IsIndeterminate;
			set => ProgressBar.IsIndeterminate = value;
		}

		public string Text
		{
			get => TextBlock.Text;
			set => TextBlock.Text = value;
		}

		public void NextStage()
		{
			VerifyAccess();
			_currentStage++;
			// With a range of 0 to 100 and 4 stages, each stage is 25, so the second call sets 50.
			double stageLength = (ProgressBar.Maximum - ProgressBar.Minimum) / _numOfStages;
			ProgressBar.Value = stageLength * _currentStage + ProgressBar.Minimum;
			if(_currentStage == _numOfStages)
				Close();
		}

		public void NextDevice()
		{
			VerifyAccess();
			double stageLength = (ProgressBar.Maximum - ProgressBar.Minimum) / _numOfStages;
			// Moves halfway to the end of the current stage: at 10 with stages of 25 it goes to
			// 17.5, then to 21.25.
			ProgressBar.Value = ProgressBar.Value + (stageLength - ProgressBar.Value%stageLength)/2;
		}
	}
}
