/*
 * A command that swaps export options through a caller-supplied setter: Do and Redo pass it the
 * new options captured at construction, and Undo passes the previous ones.
 */
using System;
using EntitiesExporters.Export;
using EntitiesUserFunctions;

namespace StudioRuntimes.StudioUserFunctions
{
	public class ChangeExportOptionsCommand : ICommand
	{
		private readonly Action<ExportOptions> _setExportOptions;
		public string doPath { get; }
		public string undoPath { get; }
		public object[] doValues { get; }
		public object[] undoValues { get; }

		public ChangeExportOptionsCommand(Action<ExportOptions> setExportOptions, ExportOptions newOptions, ExportOptions prevOptions)
		{
			// A null setter is rejected here, so Do and Undo can call it without a check.
			_setExportOptions = setExportOptions ?? throw new ArgumentNullException(nameof(setExportOptions));
			doValues = new object[] { newOptions };
			undoValues = new object[] { prevOptions };
		}

		public bool Do()
		{
			_setExportOptions((ExportOptions) doValues[0]);
			
			return false;
		}

		public bool Redo()
		{
			return Do();
		}

		public bool Undo()
		{
			_setExportOptions((ExportOptions) undoValues[0]);
			
			return false;
		}
	}
}
