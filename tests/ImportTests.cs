/*
 * Tests Import by making the same calls its WinForms caller makes: Open a trajectory file,
 * SetColumnReferences with eleven role names, SetColumns with the chosen headers, Read,
 * FillSelection and SetSelection on the ListViews, then ProcessImport, after which the vehicle
 * data is read back. Write puts each test file at a temporary path and records it for Dispose to
 * delete. Newer and Rows build lines in the newer format. Open, Process and Describe wrap the
 * shared steps, so each test states only its settings and its expected result. Settings go in
 * before Read or after it, with UseSingleRead on or off, so both timings and both read modes are
 * covered.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObreRel.DSim.Tests
{
	/// <summary>
	/// Drives Import as its WinForms caller does, on trajectory files written here with CRLF line ends.
	/// </summary>
	public class ImportTests : IDisposable
	{
		/// <summary>
		/// Each roles string gives eleven names in SetColumnReferences order: time, number, type,
		/// front x, y and z, rear x, y and z, combined front, combined rear. The newer format fills
		/// only the combined slots, the older only the separate ones, and the wide one fills all
		/// eleven.
		/// </summary>
		private const String NewerRoles = "SIMSEC NO VEHTYPE - - - - - - COORDFRONT COORDREAR";
		private const String OlderRoles = "t VehNr VehType FrontX FrontY FrontZ RearX RearY RearZ - -";
		private const String WideRoles = "SIMSEC NO VEHTYPE FX FY FZ RX RY RZ COORDFRONT COORDREAR";
		/// <summary>
		/// In the newer format the header line must carry the "$VEHICLE:" prefix; the failure cases
		/// show a header without it is not found.
		/// </summary>
		private const String NewerHeader = "$VEHICLE:SIMSEC;NO;VEHTYPE;COORDFRONT;COORDREAR";
		private const String WideHeader = "$VEHICLE:SIMSEC;NO;VEHTYPE;FX;FY;FZ;RX;RY;RZ;COORDFRONT;COORDREAR";

		/// <summary>
		/// The older format, sorted by vehicle, with an empty line and a line of too few fields.
		/// Each vehicle's front minus rear vector is (4, 0), (0, -4) and (4, 4).
		/// </summary>
		private static readonly String[] OlderFile =
		{
			"Comment: trajectories written by the tests",
			"Date: 13.12.2026",
			"  t;  VehNr;  VehType;  FrontX;  FrontY;  FrontZ;  RearX;  RearY;  RearZ",
			"  1.0;  1;  100;  10;  1;  0.5;  6;  1;  0",
			"  1.5;  1;  100;  15;  1;  0.5;  11;  1;  0",
			"",
			"  0.5;  2;  630;  3;  20;  1;  3;  24;  1",
			"  1.0;  2;  630;  3;  15;  1;  3;  19;  1",
			"  1.5;  3;  100;  -5;  -5;  0;  -9;  -9;  0",
			"  2.0;  3;  100;  -3;  -3;  0;  -7;  -7;  0",
			"bad;line",
		};

		/// <summary>
		/// These are the temporary paths created during one test; xUnit makes a new instance per
		/// test, so Dispose removes only that test's files.
		/// </summary>
		private readonly List<String> files = new List<String>();

		public void Dispose()
		{
			foreach (String file in files)
				File.Delete(file);
		}

		private String Write(IEnumerable<String> lines)
		{
			String path = Path.GetTempFileName();
			files.Add(path);
			// Lines are joined with CRLF and the last line gets a CRLF too, matching the line ends
			// the summary describes.
			File.WriteAllText(path, String.Join("\r\n", lines) + "\r\n");
			return path;
		}

		/// <summary>
		/// The newer format with its comment lines, then the given header and rows.
		/// </summary>
		private static String[] Newer(String header, params String[] rows)
		{
			// The "$VISION" line and the "*" comment lines come before the header, so the header
			// is the fifth line and rows start on the sixth.
			return new[] { "$VISION", "* Written by the tests", "* SIMSEC: time, NO: number, VEHTYPE: type", "*", header }.Concat(rows).ToArray();
		}

		/// <summary>
		/// Rows of one vehicle from one time to another, its front x ten times the time and its rear 4 behind.
		/// </summary>
		private static IEnumerable<String> Rows(int number, float from, float to, float step)
		{
			// The step values used here (0.5 and 0.25) add up exactly in binary floats, so the
			// loop reaches "to". For example, Rows(1, 0, 2, 0.5f) yields times 0 to 2 with fronts
			// 0, 5, 10, 15, 20, and the first row is "0.00;1;100;0 0 0;-4 0 0".
			for (float t = from; t <= to; t += step)
				yield return String.Format(CultureInfo.InvariantCulture, "{0:0.00};{1};100;{2} 0 0;{3} 0 0", t, number, 10 * t, 10 * t - 4);
		}

		private static Import Create()
		{
			Import import = new Import();
			import.ControlProgressBar = new ProgressBar();
			import.ControlSelectionListView = new ListView();
			import.ControlSelectionListView.CheckBoxes = true;
			import.ControlVehTypeListView = new ListView();
			import.UseReadOverride = true;
			return import;
		}

		/// <summary>
		/// Opens the file and chooses the roles' columns, "-" standing for a role left out.
		/// </summary>
		private Import Open(IEnumerable<String> lines, String roles, Boolean singleRead = false)
		{
			Import import = Create();
			import.UseSingleRead = singleRead;
			Assert.True(import.Open(Write(lines)), import.ErrorMessage);
			Assert.True(import.SetColumnReferences(roles.Split(' ')));
			// Only the names that are not "-" go to SetColumns, while SetColumnReferences still
			// gets all eleven slots.
			Assert.True(import.SetColumns(roles.Split(' ').Where(r => r != "-").ToArray()), import.ErrorMessage);
			return import;
		}

		/// <summary>
		/// Makes the caller's calls from Read on, applying the settings before Read or after it.
		/// </summary>
		private static void Process(Import import, Action<Import> settings = null, Boolean afterRead = false)
		{
			// The settings run exactly once, either before Read or after it, so a test can check
			// whether a setting still applies once the file has been read.
			if (settings != null && !afterRead)
				settings(import);
			import.Read();
			if (settings != null && afterRead)
				settings(import);
			Assert.True(import.FillSelection(true));
			Assert.True(import.SetSelection());
			import.ProcessImport();
		}

		/// <summary>
		/// Each vehicle as "number:time@frontX,...", vehicles joined by "|".
		/// </summary>
		private static String Describe(Import import)
		{
			// For example, vehicle 1 with steps 1 and 1.5 and front x 10 and 15 gives
			// "1:1@10,1.5@15".
			return String.Join("|", import.Vehicles.Select(v => v.Number + ":" + String.Join(",",
				v.Steps.Select((t, i) => t.ToString(CultureInfo.InvariantCulture) + "@" + v.Fx[i].ToString(CultureInfo.InvariantCulture)))));
		}

		[Fact]
		public void Open_FindsTheHeaderOfEitherFormat()
		{
			Import newer = Create();
			// The spaces around " NO " are trimmed, as the expected column list shows.
			Assert.True(newer.Open(Write(Newer("$VEHICLE:SIMSEC; NO ;VEHTYPE;COORDFRONT;COORDREAR", "1.0;1;100;1 2 0;3 4 0"))));
			Assert.True(newer.IsVissim6FileOrLater);
			Assert.Equal(new[] { "SIMSEC", "NO", "VEHTYPE", "COORDFRONT", "COORDREAR" }, newer.GetColumns());

			Import older = Create();
			Assert.True(older.Open(Write(OlderFile)));
			Assert.False(older.IsVissim6FileOrLater);
			Assert.Equal(new[] { "t", "VehNr", "VehType", "FrontX", "FrontY", "FrontZ", "RearX", "RearY", "RearZ" }, older.GetColumns());
		}

		[Theory]
		[InlineData("", "Filename has not been set!")]
		[InlineData(null, "The file does not exist!")]
		[InlineData("$VISION|$VEHICLE:SIMSEC;NO;VEHTYPE;COORDFRONT;COORDREAR", "The file is too small to be a Vissim output file!")]
		[InlineData("$VISION|* newer files need the prefix on their header line|SIMSEC;NO;VEHTYPE;COORDFRONT;COORDREAR|1.0;1;100;1 2 0;3 4 0", "Unable to find the column header!")]
		[InlineData("Comment: a header needs five columns at least|t;VehNr;VehType;WorldX|1.0;1;100;5|1.5;1;100;6|2.0;1;100;7", "Unable to find the column header!")]
		public void Open_SaysWhyItFails(String content, String message)
		{
			Import import = Create();
			// Null stands for a path in the temp folder under a fresh GUID name that is never
			// created. An empty string is passed as it is. Any other content is split on "|" into
			// lines and written out.
			String path = content == null ? Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) : content.Length == 0 ? "" : Write(content.Split('|'));
			Assert.False(import.Open(path));
			Assert.Equal(message, import.ErrorMessage);
		}

		/// <summary>
		/// Each expected string is the first seven raw values: time, front x, y and z, rear x, y
		/// and z. The row holds 1 to 6 in FX to RZ and "7 8 9" and "10 11 12" in the combined
		/// columns. With the combined columns, z comes back as 0. A side that is left out comes
		/// back as zeros. The last case shows that name order does not matter and that the combined
		/// columns are used even when FX, FY and FZ are also chosen.
		/// </summary>
		[Theory]
		[InlineData("SIMSEC NO VEHTYPE COORDFRONT COORDREAR", "1 7 8 0 10 11 0")]
		[InlineData("SIMSEC NO VEHTYPE FX FY FZ RX RY RZ", "1 1 2 3 4 5 6")]
		[InlineData("SIMSEC NO VEHTYPE FX FY RX RY", "1 1 2 0 4 5 0")]
		[InlineData("SIMSEC NO VEHTYPE FX FY FZ", "1 1 2 3 0 0 0")]
		[InlineData("SIMSEC NO VEHTYPE FX FY", "1 1 2 0 0 0 0")]
		[InlineData("SIMSEC NO VEHTYPE RX RY RZ", "1 0 0 0 4 5 6")]
		[InlineData("SIMSEC NO VEHTYPE RX RY", "1 0 0 0 4 5 0")]
		[InlineData("VEHTYPE NO SIMSEC FX FY FZ COORDFRONT COORDREAR", "1 7 8 0 10 11 0")]
		public void SetColumns_ChoosesTheCoordinateCombination(String columns, String raw)
		{
			Import import = Create();
			Assert.True(import.Open(Write(Newer(WideHeader, "1.0;1;100;1;2;3;4;5;6;7 8 9;10 11 12", "1.5;1;100;1;2;3;4;5;6;7 8 9;10 11 12"))));
			Assert.True(import.SetColumnReferences(WideRoles.Split(' ')));
			Assert.True(import.SetColumns(columns.Split(' ')), import.ErrorMessage);
			Process(import);

			Assert.Equal(raw, String.Join(" ", import.GetVehicleDataRaw(0).Take(7)));
		}

		/// <summary>
		/// The messages show the checks in order: columns known, at least three names, each name
		/// exists (reported in lower case), then number, type and time, then the coordinate
		/// combination.
		/// </summary>
		[Theory]
		[InlineData(false, "SIMSEC NO VEHTYPE FX FY", "Attempting to set columns before columns from file are known!")]
		[InlineData(true, "SIMSEC NO", "Fewer than 3 column names specified!")]
		[InlineData(true, "SIMSEC NO SPEED FX FY", "The column [speed] does not exist!")]
		[InlineData(true, "SIMSEC VEHTYPE FX FY", "Mandatory Vehicle Number column name was not included!")]
		[InlineData(true, "SIMSEC NO FX FY", "Mandatory Vehicle Type column name was not included!")]
		[InlineData(true, "NO VEHTYPE FX FY", "Mandatory Time Step column name was not included!")]
		[InlineData(true, "SIMSEC NO VEHTYPE FX RY", "Coordinate combination is not supported!")]
		public void SetColumns_SaysWhyItFails(Boolean open, String columns, String message)
		{
			Import import = Create();
			Assert.True(import.SetColumnReferences(WideRoles.Split(' ')));
			if (open)
			{
				// The caller first chose columns that work, then changes its choice.
				Assert.True(import.Open(Write(Newer(WideHeader, "1.0;1;100;1;2;3;4;5;6;7 8 9;10 11 12"))));
				Assert.True(import.SetColumns(WideRoles.Split(' ')));
			}

			// Read returns 0 afterwards, even though an earlier SetColumns call succeeded.
			Assert.False(import.SetColumns(columns.Split(' ')));
			Assert.Equal(message, import.ErrorMessage);
			// A failed choice leaves nothing to read with.
			Assert.Equal(0, import.Read());
		}

		[Fact]
		public void SetColumnReferences_NeedsElevenNames()
		{
			Import import = new Import();
			Assert.False(import.SetColumnReferences(new String[10]));
			Assert.Equal("Column names provided not equal to 11 items!", import.ErrorMessage);
		}

		[Fact]
		public void GetTimeResolution_IsTheGapBetweenAVehiclesFirstTwoRows()
		{
			// Vehicle 2 gets its second row first in the file, 0.1 after its first. Vehicle 1's
			// gap of 0.5 comes later, and the expected result is 0.1.
			String[] lines = Newer(NewerHeader, "10.0;1;100;0 0 0;4 0 0", "10.0;2;100;0 0 0;4 0 0", "10.1;2;100;0 0 0;4 0 0", "10.5;1;100;0 0 0;4 0 0");
			Assert.Equal(0.1f, Open(lines, NewerRoles).GetTimeResolution());

			Import unready = Create();
			unready.Open(Write(lines));
			Assert.Equal(-1f, unready.GetTimeResolution());
			Assert.Equal("Unable to start initial scan of the file!", unready.ErrorMessage);
			// Take(6) keeps the five leading lines and a single row, so no vehicle has two rows
			// and the result is -1.
			Assert.Equal(-1f, Open(lines.Take(6), NewerRoles).GetTimeResolution());
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void Read_BuildsTheVehiclesAndTheirSteps(Boolean singleRead)
		{
			Import import = Open(OlderFile, OlderRoles, singleRead);

			// Read returns 8, although only six rows hold vehicle data; the file has eight lines
			// after its header.
			Assert.Equal(8, import.Read());
			Assert.Equal(new[] { 1, 2, 3 }, import.Vehicles.Select(v => v.Number));
			Assert.Equal(new[] { "100", "630", "100" }, import.Vehicles.Select(v => v.TypeString));
			Assert.Equal(new[] { 0.5f, 1.0f }, import.Vehicles[1].Steps);
			if (singleRead)
				Assert.Equal(new[] { 3f, 3f }, import.Vehicles[1].Fx);
			else
				Assert.Equal(new long[] { 3, 4 }, import.Vehicles[1].Lines);
		}

		[Fact]
		public void FillSelection_ListsVehiclesAndTypes_AndSetSelectionKeepsTheChecked()
		{
			Import import = Open(OlderFile, OlderRoles);
			import.Read();
			Assert.True(import.FillSelection(true));

			ListViewItem first = import.ControlSelectionListView.Items[0];
			// Vehicle 1's row shows its number, its type, its first and last times 1 and 1.5, and
			// its 2 steps.
			Assert.Equal(new[] { "1", "100", "1", "1.5", "2" }, first.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text));
			Assert.Same(import.Vehicles[0], first.Tag);
			Assert.True(first.Checked);
			Assert.Equal(3, import.ControlSelectionListView.Items.Count);
			// The type list gives each type and its vehicle count: type 100 appears for vehicles 1
			// and 3.
			Assert.Equal(new[] { "100 2", "630 1" }, import.ControlVehTypeListView.Items.Cast<ListViewItem>().Select(i => i.Text + " " + i.SubItems[1].Text));

			import.ControlSelectionListView.Items[1].Checked = false;
			// Only the checked items are kept, so unchecking vehicle 2's item leaves vehicles 1
			// and 3.
			Assert.True(import.SetSelection());
			Assert.Equal(new[] { 1, 3 }, import.Vehicles.Select(v => v.Number));
		}

		[Fact]
		public void FillAndSetSelection_NeedTheirListViews()
		{
			Import import = new Import();
			Assert.False(import.FillSelection(true));
			Assert.Equal("ListView controls have not been assigned!", import.ErrorMessage);
			Assert.False(import.SetSelection());
			Assert.Equal("ListView control has not been assigned!", import.ErrorMessage);
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void ProcessImport_ReadsTheCoordinatesThenScalesAndShifts(Boolean singleRead)
		{
			Import import = Open(OlderFile, OlderRoles, singleRead);
			import.SpeedMultiplier = 0.5f;
			import.ShiftTime = 1;
			import.ShiftX = 100;
			import.ShiftY = -1;
			Process(import);

			Vehicle vehicle = import.Vehicles[0];
			// Times are divided by SpeedMultiplier and then shifted: 1 / 0.5 + 1 = 3 and 1.5 / 0.5
			// + 1 = 4.
			Assert.Equal(new[] { 3f, 4f }, vehicle.Steps);
			Assert.Equal(new[] { 110f, 115f }, vehicle.Fx);
			// FrontY of 1 plus ShiftY of -1 gives 0. The z values are not shifted.
			Assert.Equal(new[] { 0f, 0f }, vehicle.Fy);
			Assert.Equal(new[] { 0.5f, 0.5f }, vehicle.Fz);
			Assert.Equal(new[] { 106f, 111f }, vehicle.Rx);
			Assert.Equal(new[] { 0f, 0f }, vehicle.Ry);
			Assert.Equal(new[] { 0f, 0f }, vehicle.Rz);
			// Vehicle 3's rear x of -9 and -7, plus 100.
			Assert.Equal(new[] { 91f, 93f }, import.Vehicles[2].Rx);
		}

		[Fact]
		public void VehicleData_GivesPositionHeadingAndQuaternion_AndTheGlobalTimes()
		{
			Import import = Open(OlderFile, OlderRoles);
			Process(import);

			// Front (10, 1, 0.5), rear (6, 1, 0): the point lies half the vector beyond the front, heading 90.
			Assert.Equal(new[] { 1f, 12f, 1f, 0.75f, 90f, 1.5f, 17f, 1f, 0.75f, 90f }, import.GetVehicleData(0));
			// Front (3, 20, 1), rear (3, 24, 1): heading 360; front (-5, -5, 0), rear (-9, -9, 0): heading 135.
			Assert.Equal(new[] { 0.5f, 3f, 18f, 1f, 360f }, import.GetVehicleData(1).Take(5));
			// GetVehicleData gives five values per step: time, x, y, z and heading. For vehicle 3
			// the point is -5 + 4 / 2 = -3.
			Assert.Equal(new[] { 1.5f, -3f, -3f, 0f, 135f }, import.GetVehicleData(2).Take(5));
			// The raw data gives seven values per step: time, then the front and rear coordinates
			// as they were read.
			Assert.Equal(new[] { 1f, 10f, 1f, 0.5f, 6f, 1f, 0f }, import.GetVehicleDataRaw(0).Take(7));

			float[] quat = import.GetVehicleDataQuat(0);
			Assert.Equal(new[] { 1f, 12f, 1f, 0.75f }, quat.Take(4));
			// For heading 90 both checked components are sqrt(0.5); for vehicle 2's heading of 360
			// they are 0 and -1.
			Assert.Equal(Math.Sqrt(0.5), quat[4], 5);
			Assert.Equal(Math.Sqrt(0.5), quat[5], 5);
			quat = import.GetVehicleDataQuat(1);
			Assert.Equal(0, quat[4], 5);
			Assert.Equal(-1, quat[5], 5);

			// The earliest step is vehicle 2's 0.5 and the latest is vehicle 3's 2.0, across all
			// vehicles.
			Assert.Equal(0.5f, import.GlobalStartTime);
			Assert.Equal(2.0f, import.GlobalEndTime);
		}

		[Fact]
		public void Destroy_EmptiesTheVehicles()
		{
			Import import = Open(OlderFile, OlderRoles);
			Process(import);
			import.Destroy();

			Assert.Empty(import.Vehicles);
		}

		/// <summary>
		/// The file holds vehicle 1 from 0 to 2, vehicle 2 from 2.5 to 3 and vehicle 3 from 0 to
		/// 0.5. An end of -1 keeps every step from the start on, and a start of -1 keeps every step
		/// up to the end. A start of 1.2 set after Read still keeps vehicle 1's step at 1. Vehicles
		/// with no step left in the range are dropped.
		/// </summary>
		[Theory]
		[InlineData(false, false, 1f, 1.5f, "1:1@10,1.5@15")]
		[InlineData(false, false, 1f, -1f, "1:1@10,1.5@15,2@20|2:2.5@25,3@30")]
		[InlineData(false, false, -1f, 0.5f, "1:0@0,0.5@5|3:0@0,0.5@5")]
		[InlineData(true, false, 1.2f, 2f, "1:1@10,1.5@15,2@20")]
		[InlineData(true, true, 2f, 2.5f, "1:2@20|2:2.5@25")]
		public void StartAndEndTime_TrimTheSteps_AndDropVehiclesOutsideTheRange(Boolean afterRead, Boolean singleRead, float start, float end, String expected)
		{
			Import import = Open(Newer(NewerHeader, Rows(1, 0, 2, 0.5f).Concat(Rows(2, 2.5f, 3, 0.5f)).Concat(Rows(3, 0, 0.5f, 0.5f)).ToArray()), NewerRoles, singleRead);
			Action<Import> range = i => { i.StartTime = start; i.EndTime = end; };
			Process(import, range, afterRead);

			Assert.Equal(expected, Describe(import));
		}

		/// <summary>
		/// Steps run 0 to 1 every 0.25. An increment of 0.5 keeps 0, 0.5 and 1. An increment of
		/// 0.25 keeps all five steps at accuracy 2 but only the step at 0 at accuracy 1. The result
		/// is the same whether the increment is set before or after Read.
		/// </summary>
		[Theory]
		[InlineData(false, false, 0.5f, 1, "1:0@0,0.5@5,1@10")]
		[InlineData(false, false, 0.25f, 2, "1:0@0,0.25@2.5,0.5@5,0.75@7.5,1@10")]
		[InlineData(false, false, 0.25f, 1, "1:0@0")]
		[InlineData(true, false, 0.5f, 1, "1:0@0,0.5@5,1@10")]
		[InlineData(true, true, 0.5f, 1, "1:0@0,0.5@5,1@10")]
		public void StepIncrement_KeepsTheStepsOnItsGridAtTheTimeAccuracy(Boolean afterRead, Boolean singleRead, float increment, int accuracy, String expected)
		{
			Import import = Open(Newer(NewerHeader, Rows(1, 0, 1, 0.25f).ToArray()), NewerRoles, singleRead);
			Action<Import> grid = i => { i.StepIncrement = increment; i.TimeAccuracy = accuracy; };
			Process(import, grid, afterRead);

			Assert.Equal(expected, Describe(import));
		}

		[Fact]
		public void StepThreshold_RemovesVehiclesWithFewerSteps()
		{
			// The vehicles have 4, 3 and 2 steps. With a threshold of 3 only vehicle 3 goes, so a
			// vehicle with exactly the threshold is kept.
			Import import = Open(Newer(NewerHeader, Rows(1, 0, 1.5f, 0.5f).Concat(Rows(2, 0, 1, 0.5f)).Concat(Rows(3, 0, 0.5f, 0.5f)).ToArray()), NewerRoles);
			import.StepThreshold = 3;
			Process(import);

			Assert.Equal(new[] { 1, 2 }, import.Vehicles.Select(v => v.Number));
		}
	}
}
