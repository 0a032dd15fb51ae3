using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using ObreRel.DSim;

namespace ObreRel.DSim.Example
{
	/// <summary>
	/// Plays the part of the WinForms program that drives Import: it hands in the controls, makes
	/// the calls in their order and prints what comes back.
	/// </summary>
	public static class Program
	{
		/// <summary>
		/// Arguments: the trajectory file, then the eleven column names in the order that
		/// SetColumnReferences reads them; "-" stands for a role that the file does not use.
		/// </summary>
		public static int Main(String[] args)
		{
			if (args.Length != 12)
			{
				Console.Error.WriteLine("Usage: Example FILE TIME NUMBER TYPE FRONTX FRONTY FRONTZ REARX REARY REARZ FRONTXYZ REARXYZ");
				return 2;
			}

			Import import = new Import();
			import.ControlProgressBar = new ProgressBar();
			import.ControlSelectionListView = new ListView();
			import.ControlSelectionListView.CheckBoxes = true;
			import.ControlVehTypeListView = new ListView();

			if (!import.Open(args[0]))
				return Fail(import);
			Console.WriteLine("Columns: " + String.Join(", ", import.GetColumns()));

			String[] roles = new String[11];
			List<String> selected = new List<String>();
			for (Int32 i = 0; i < roles.Length; i++)
			{
				roles[i] = args[i + 1];
				if (roles[i] != "-")
					selected.Add(roles[i]);
			}
			if (!import.SetColumnReferences(roles) || !import.SetColumns(selected.ToArray()))
				return Fail(import);

			Console.WriteLine("Time resolution: " + Text(import.GetTimeResolution()));
			import.Read();
			if (!import.FillSelection(true) || !import.SetSelection())
				return Fail(import);
			import.ProcessImport();

			Console.WriteLine("Start: " + Text(import.GlobalStartTime) + ", end: " + Text(import.GlobalEndTime));
			for (Int32 i = 0; i < import.Vehicles.Count; i++)
			{
				Console.WriteLine("Vehicle " + import.Vehicles[i].Number + " type " + import.Vehicles[i].TypeString);
				float[] data = import.GetVehicleData(i);
				for (Int32 j = 0; j < data.Length; j += 5)
					Console.WriteLine("  t " + Text(data[j]) + " x " + Text(data[j + 1]) + " y " + Text(data[j + 2]) + " z " + Text(data[j + 3]) + " heading " + Text(data[j + 4]));
			}
			import.Destroy();
			return 0;
		}

		private static int Fail(Import import)
		{
			Console.Error.WriteLine(import.ErrorMessage);
			return 1;
		}

		private static String Text(float value)
		{
			return value.ToString(CultureInfo.InvariantCulture);
		}
	}
}
