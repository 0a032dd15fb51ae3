using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;

namespace ObreRel.DSim
{
	public class Import
	{
		/// <summary>
		/// The number of characters to seek past including the last line separator
		/// </summary>
		private long offsetToData = 0;

		/// <summary>
		/// The positional information of found columns in the vissim file.
		/// </summary>
		private DSimColumns dSimColumns = new DSimColumns();

		/// <summary>
		/// Buffer size for stream file reading; computed by file length
		/// </summary>
		private int streamBufferSize = 8092;

		/// <summary>
		/// Vehicle number to Vehicle lookup for faster access to vehicles
		/// </summary>
		private Dictionary<int, Vehicle> vehicleHash = new Dictionary<int, Vehicle>();

		/// <summary>
		/// For use in gathering required vehicles during first scan
		/// </summary>
		private Dictionary<long, byte> lineHash = new Dictionary<long, byte>();
		
		/// <summary>
		/// This is the list of vehicles which the class ultimately manages and used
		/// for subsequent operations
		/// </summary>
		private List<Vehicle> vehicles = new List<Vehicle>();

		/// <summary>
		/// If a step threshold is used, record the previous user value for comparison
		/// </summary>
		private int previousStepThreshold = 0;

		/// <summary>
		/// If Time.StepIncrement is used, record the previous user value for comparison
		/// </summary>
		private float previousStepIncrement = -1;

		/// <summary>
		/// If Time.StartRange is used, record the previous user value for comparison
		/// </summary>
		private float previousStartTime = -1;

		/// <summary>
		/// If Time.EndRange is used, record the previous user value for comparison
		/// </summary>
		private float previousEndTime = -1;

		/// <summary>
		/// This is used when querying the file to only read the required number of column for each row
		/// </summary>
		private int numColumnsToRead = 0;

		/// <summary>
		/// Directs the file reader to apply the coordinate reading method required; set by setcolumns after validity checks
		/// </summary>
		private VehicleCoordinateCombination coordinateCombo = VehicleCoordinateCombination.None;

		/// <summary>
		/// Delegate to the method that reads coordinates according the dSimColumns data
		/// </summary>
		private ExtractCoordinatesDelegate extractCoordinateMethod = null;
		
		/// <summary>
		/// Delegate to the method that reads vehicles according the time frame the user has selected
		/// </summary>
		private ExtractVehicleDelegate extractVehicleMethod = null;

		/// <summary>
		/// File to be imported
		/// </summary>
		private string fileName = String.Empty;

		/// <summary>
		/// Some operations will generate messages; this holds the last if any and returns bool on operations to indicate the error
		/// </summary>
		private string errorMessage = String.Empty;

		/// <summary>
		/// This must be set. Used to record usage progress during file operations.
		/// The progress bar's value might get reset to zero at times - do not
		/// rely on it to be during any iterative event.
		/// </summary>
		private ProgressBar controlProgressBar = null;

		/// <summary>
		/// This must be set. This populates a list of vehicles to select in the UI
		/// </summary>
		private ListView controlSelectionListView = null;

		/// <summary>
		/// This must be set. This populates a list of vehicle types to select in the UI
		/// </summary>
		private ListView controlVehTypeListView = null;

		/// <summary>
		/// Amount of space available in system; used to determine wheter to try to preload whole file or not
		/// </summary>
		private float availableMemorySize = -1;

		/// <summary>
		/// The amount to shift the value
		/// </summary>
		private float shiftX = 0;

		/// <summary>
		/// The amount to shift the value
		/// </summary>
		private float shiftY = 0;

		/// <summary>
		/// The amount to shift the value
		/// </summary>
		private float shiftTime = 0;

		/// <summary>
		/// Remove vehicles having records fewer than this amount
		/// </summary>
		private int stepThreshold = 0;

		/// <summary>
		/// An externally settable delimiter
		/// </summary>
		private string publicDelimiter = String.Empty;

		/// <summary>
		/// An internally used array of characters
		/// </summary>
		private char[] dataDelimiter = new char[] {';'};

		/// <summary>
		/// The desired start time for all vehicles
		/// </summary>
		private float startTime = -1f;

		/// <summary>
		/// The desired end time for all vehicles
		/// </summary>
		private float endTime =  -1f;

		/// <summary>
		/// Forces the vehicles to have a new record at this interval
		/// </summary>
		private float stepIncrement = -1;

		/// <summary>
		/// Divides all time values by this amount (0.5 is twice as fast; 2.0 is twice as slow)
		/// </summary>
		private float speedMultiplier = 1;

		/// <summary>
		/// Percentage (0 - 100) of the available memory to leave free when deciding
		/// whether the whole file can be read in a single pass.
		/// </summary>
		private int preserveMemorySize = 20;

		/// <summary>
		/// Sets the level of significant digits to compare for the time step interval and extracted times
		/// </summary>
		private int timeAccuracy =1;



		#region public interface

		/// <summary>
		/// An externally set delmimiter; internall this is always a single character array;
		/// this is designed to guard against splitting on whitespace characters incidental
		/// to the supported formats.
		/// </summary>
		public String Delimiter
		{
			get { return publicDelimiter; }
			set
			{
				publicDelimiter = value;
				// Only the first character of the value is used as the delimiter. An empty string
				// throws here.
				dataDelimiter = new char[] { value[0] };
			}
		}

		public String FileName
		{
			get { return fileName; }
			set { fileName = value; }
		}

		public String ErrorMessage
		{
			get { return errorMessage; }
			set { errorMessage = value; }
		}

		public Int32 PreserveMemorySize
		{
			get { return preserveMemorySize; }
			set
			{
				// Clamped to 0..100, so the reserve can never exceed the available memory.
				if (value > 100)
					preserveMemorySize = 100;
				else if (value < 0)
					preserveMemorySize = 0;
				else
					preserveMemorySize = value;
			}
		}

		public List<Vehicle> Vehicles
		{
			get { return vehicles; }
		}

		public ProgressBar ControlProgressBar
		{
			get { return controlProgressBar; }
			set { controlProgressBar = value; }
		}

		public ListView ControlSelectionListView
		{
			get { return controlSelectionListView; }
			set { controlSelectionListView = value; }
		}

		public ListView ControlVehTypeListView
		{
			get { return controlVehTypeListView; }
			set { controlVehTypeListView = value; }
		}

		/// <summary>
		/// This modifies (adds/subtracts) each vehicle X coordinate value
		/// in respect to the created vehicles. Values are applied during
		/// the import processing operation.
		/// </summary>
		public Single ShiftX
		{
			get { return shiftX; }
			set { shiftX = value; }
		}
		public Boolean IsVissim6FileOrLater { get { return isFileFromVissim6OrLater; } }

		/// <summary>
		/// This modifies (adds/subtracts) each vehicle Y coordinate value
		/// in respect to the created vehicles. Values are applied during
		/// the import processing operation.
		/// </summary>
		public Single ShiftY
		{
			get { return shiftY; }
			set { shiftY = value; }
		}

		/// <summary>
		/// This modifies (adds/subtracts) each vehicle time stamp value
		/// in respect to the created vehicles. Values are applied during
		/// the import processing operation.
		/// </summary>
		public Single ShiftTime
		{
			get { return shiftTime; }
			set { shiftTime = value; }
		}

		public Single StartTime
		{
			get { return startTime; }
			set { startTime = value; }
		}

		public Single EndTime
		{
			get { return endTime; }
			set { endTime = value; }
		}

		/// <summary>
		/// Snaps all vehicles at the closest time step to the indicated
		/// value. Values are applied during the import processing operation.
		/// </summary>
		public Single StepIncrement
		{
			get { return stepIncrement; }
			set { stepIncrement = value; }
		}

		/// <summary>
		/// This value (a multiplier) modifies all time steps for all vehicles.
		/// Values are applied during the import processing operation.
		/// </summary>
		public Single SpeedMultiplier
		{
			get { return speedMultiplier; }
			set { speedMultiplier = value; }
		}

		/// <summary>
		/// Vehicles having fewer records than this amount are removed.
		/// </summary>
		public Int32 StepThreshold
		{
			get { return stepThreshold; }
			set { stepThreshold = value; }
		}

		/// <summary>
		/// Sets the level of significant digits to compare for the time step interval and extracted times
		/// </summary>
		public Int32 TimeAccuracy
		{
			get { return timeAccuracy; }
			set { timeAccuracy = value; }
		}
		
		/// <summary>
		/// See note in DetermineReadingMethod
		/// </summary>
		public Boolean UseSingleRead
		{
			get { return useSingleRead; }
			set { useSingleRead = value; }
		}

		/// <summary>
		/// See note in DetermineReadingMethod
		/// </summary>
		public Boolean UseReadOverride
		{
			get { return useReadOverride; }
			set { useReadOverride = value; }
		}

		/// <summary>
		/// Retrieves and  inspects all vehicles in the current list to determine the earliest time step which any vehicle begins at
		/// </summary>
		public Single GlobalStartTime
		{
			get
			{
				if (vehicles.Count > 0)
				{
					// Assumes every listed vehicle has at least one step. Returns -1 for an empty
					// list.
					float globalStartTime = vehicles[0].Steps[0];
					for (int i = 1; i < vehicles.Count; i++)
						if (vehicles[i].Steps[0] < globalStartTime)
							globalStartTime = vehicles[i].Steps[0];

					return globalStartTime;
				}
				return -1.0f;
			}
		}

		/// <summary>
		/// Retrieves and  inspects all vehicles in the current list to determine the greatest time step which any vehicle ends at
		/// </summary>
		public Single GlobalEndTime
		{
			get
			{
				if (vehicles.Count > 0)
				{
					// Takes the latest last step over all vehicles. Returns -1 for an empty list.
					float globalEndTime = vehicles[0].Steps[vehicles[0].Steps.Count - 1];
					for (int i = 1; i < vehicles.Count; i++)
						if (vehicles[i].Steps[vehicles[i].Steps.Count - 1] > globalEndTime)
							globalEndTime = vehicles[i].Steps[Vehicles[i].Steps.Count - 1];

					return globalEndTime;
				}
				return -1.0f;
			}
		}
		#endregion public interface

		#region constructor

		/// <summary>
		/// Initilaizes the Imprt class, which is responsible for the initial interaction
		/// with the text-based Vissim scenario simulation files.
		/// </summary>
		public Import()
		{
			// If the counter cannot be read, availableMemorySize is -1, and DetermineReadingMethod
			// then keeps the two-pass read.
			PerformanceCounter memCounter = new PerformanceCounter("Memory", "Available Bytes");
			try
			{
				availableMemorySize = memCounter.NextValue();
			}
			catch
			{
				availableMemorySize = -1;
			}
			finally
			{
				memCounter.Close();
			}
		}
		#endregion constructor

		private long SetProgressBarToFileSize()
		{
			FileInfo fileInfo = new FileInfo(fileName);
			// Bytes per progress percent, minus 100. For example, a 1,000,000 byte file gives
			// 10,000 - 100 = 9,900. Files under 10,000 bytes give zero or a negative value, which
			// makes every line advance the bar. The bar is clamped at Maximum.
			long onePercent = fileInfo.Length / 100 - 100;

			if (controlProgressBar != null)
			{
				controlProgressBar.Value = 0;
				controlProgressBar.Minimum = 0;
				controlProgressBar.Maximum = 100;
				controlProgressBar.Step = 1;
			}
			
			return onePercent;
		}

		/// <summary>
		/// Opens a file, sets internal filename, and then calls Open()
		/// </summary>
		/// <param name="vissimFileName">A Vissim exported text file</param>
		/// <returns>Whether the file is open and ready to read for columns</returns>
		public Boolean Open(String vissimFileName)
		{
			fileName = vissimFileName;
			return Open();
		}

		/// <summary>
		/// Open a file indicated by internal filename variable; determines where the column header is, and calculates an effective but minimal effort column size
		/// </summary>
		/// <returns>Whether the file is open and ready to read for columns</returns>
		public Boolean Open()
		{
			if (String.IsNullOrEmpty(fileName))
			{
				errorMessage = "Filename has not been set!";
				return false;
			}

			if (!File.Exists(fileName))
			{
				errorMessage = "The file does not exist!";
				return false;
			}

		    FileInfo fileInfo = new FileInfo(fileName);
			if (fileInfo.Length < 100)
			{
				errorMessage = "The file is too small to be a Vissim output file!";
				return false;
			}

			FileStream fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
			if (fileStream == null)
			{
				errorMessage = "Unable to open the file!";
				return false;
			}

			TextReader fileReader = new StreamReader(fileStream, System.Text.Encoding.ASCII);
			if (fileReader == null)
			{
				fileStream.Close();
				errorMessage = "Unable to create a text reader!";
				return false;
			}

			Boolean isFound = false;
			offsetToData = 0;
			int linesRead = 0;
			// Set in advance so that giving up after 1000 lines, or reaching the end of the file
			// without a header, leaves this message.
			errorMessage = "Unable to find the column header!";
			string bufferLine;

			while ((bufferLine = fileReader.ReadLine()) != null)
			{
				linesRead++;
				// Adds two bytes per line for a CR LF ending. The total is later used with Seek as
				// a byte offset, which only matches because the reader uses ASCII (one byte per
				// character) and the lines end in two characters. For example, a first line of 7
				// characters and a 40 character header give an offset of 9 + 42 = 51.
				offsetToData += bufferLine.Length + 2;
				// The header search is limited to the first 1000 lines.
				if (linesRead > 1000)
					break;

				// Test for Vissim 5 or earlier
				if (linesRead == 1)
					isFileFromVissim6OrLater = isFileHeaderFromVissim6(bufferLine);

				if (IsColumnHeader(bufferLine))
				{
					errorMessage = String.Empty;
					isFound = true;
					break;
				}
				
			}

			fileReader.Close();
			fileStream.Close();

			// Buffer sizes step up with the file length. The last threshold that is exceeded wins,
			// so for example a 150 Mb file gets 502000.
			streamBufferSize = 8092;

			if (fileInfo.Length > 10000000)	// 10 Mb
				streamBufferSize = 102400;	// 100 Kb

			if (fileInfo.Length > 100000000) // 100 Mb
				streamBufferSize = 502000;	// .5 Mb

			if (fileInfo.Length > 200000000) // 200 Mb
				streamBufferSize = 1024000;	// 1 Mb

			if (fileInfo.Length > 400000000) // 400 Mb
				streamBufferSize = 2048000;	// 2 Mb

			if (fileInfo.Length > 500000000) // 500 Mb
				streamBufferSize = 4096000;	// 4 Mb

			return isFound;
		}

		private Boolean OpenFileForReading(out FileStream fileStream, out TextReader fileReader)
		{
			// offsetToData is 0 until Open has found a header. NumberToRead is at least 3 only
			// after SetColumns has succeeded.
			if (String.IsNullOrEmpty(fileName) || offsetToData == 0 || dSimColumns.NumberToRead < 3)
			{
				errorMessage = "Unable to start initial scan of the file!";
				fileStream = null;
				fileReader = null;
				return false;
			}


			// streamBufferSize is chosen by Open from the file length.
			fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read, streamBufferSize);
			if (fileStream == null)
			{
				errorMessage = "Unable to open the file for reading!";
				fileReader = null;
				return false;
			}

			fileReader = new StreamReader(fileStream, System.Text.Encoding.ASCII);
			if (fileReader == null)
			{
				errorMessage = "Unable to create a text reader!";
				fileStream.Close();
				return false;
			}

			return true;
		}

		public Single GetTimeResolution()
		{
			Single resolution = -1;

			FileStream fileStream = null;
			TextReader fileReader = null;
			if (!OpenFileForReading(out fileStream, out fileReader))
				return resolution;

			fileStream.Seek(offsetToData, SeekOrigin.Begin);

			var vehicleStep = new Dictionary<int, decimal>();
			String line;		
			try
			{
				while ((line = fileReader.ReadLine()) != null)
				{
					if (String.IsNullOrEmpty(line))
						continue;

					string[] lineParts = line.Split(dataDelimiter);
					int vehicleNumber = int.Parse(lineParts[dSimColumns.VehicleNumber], CultureInfo.InvariantCulture);

					if (vehicleStep.ContainsKey(vehicleNumber))
					{
						decimal prevStepTime = vehicleStep[vehicleNumber];
						// Takes the gap between a vehicle's first two rows as the resolution. It is
						// computed in decimal so that, for example, 10.1 - 10.0 gives exactly 0.1. It
						// stays -1 if no vehicle appears twice.
						resolution = Decimal.ToSingle(Decimal.Parse(lineParts[dSimColumns.TimeStep], CultureInfo.InvariantCulture) - prevStepTime);
						break;
					}
				
					vehicleStep.Add(vehicleNumber, decimal.Parse(lineParts[dSimColumns.TimeStep], CultureInfo.InvariantCulture));
				}
			}
			finally
			{
				fileReader.Close();
				fileStream.Close();
			}
			vehicleStep.Clear();
			vehicleStep = null;

			return resolution;
		}

		#region reader methods

		/// <summary>
		/// Test the line for being delimited and having at least 5 columns
		/// </summary>
		/// <param name="line"></param>
		/// <returns></returns>
		private Boolean IsColumnHeader(String line)
		{
			// Under Vissim 6 or later the header line looks like "$VEHICLE:SIMSEC;NO;VEHTYPE;..."
			if (isFileFromVissim6OrLater)
			{
				// Lines starting with "*" are skipped before the prefix test.
				if (line.StartsWith("*"))
					return false;
				if (!line.StartsWith("$VEHICLE:", true, CultureInfo.InvariantCulture))
					return false;

				// Only the first colon splits. Everything after it is kept as the column list.
				line = line.Split(new char[] { ':' }, 2)[1];
			}

			// Empty entries are dropped here, while data lines keep them when split. Column
			// indexes therefore match only when the header has no empty fields.
			string[] parts = line.Split(dataDelimiter, StringSplitOptions.RemoveEmptyEntries);

			// 5 is the minimum number of columns
			if (parts.Length < 5)
				return false;

			// Trimming lets the header names match the names selected in SetColumnReferences.
			for (Int32 i = 0; i < parts.Length; i++)
				parts[i] = parts[i].Trim();

			dSimColumns.FromFile = parts;
			return true;
		}
		// false for VisSim5-
		// true otherwise
		private Boolean isFileHeaderFromVissim6(String line)
		{
			return String.Compare(line, "$VISION", true) == 0;
		}

		/// <summary>
		/// Returns the list of column names that were found in the header; useful for setting up column selections in the UI
		/// </summary>
		/// <returns></returns>
		public String[] GetColumns()
		{
			return dSimColumns.FromFile;
		}

		/// <summary>
		/// Attempt to use the top portion of the file and look for what this scenario's suite might have been
		/// </summary>
		/// <param name="columnNames"></param>
		/// <returns></returns>
		public Boolean SetColumnReferences(String[] columnNames)
		{
			if (columnNames.Length != 11)
			{
				errorMessage = "Column names provided not equal to 11 items!";
				return false;
			}

			dSimColumns.TimeStepString = columnNames[0].ToLower(CultureInfo.InvariantCulture);
			dSimColumns.VehicleNumberString = columnNames[1].ToLower(CultureInfo.InvariantCulture);
			dSimColumns.VehicleTypeString = columnNames[2].ToLower(CultureInfo.InvariantCulture);
			
			dSimColumns.FrontXString = columnNames[3].ToLower(CultureInfo.InvariantCulture);
			dSimColumns.FrontYString = columnNames[4].ToLower(CultureInfo.InvariantCulture);
			dSimColumns.FrontZString = columnNames[5].ToLower(CultureInfo.InvariantCulture);

			dSimColumns.RearXString = columnNames[6].ToLower(CultureInfo.InvariantCulture);
			dSimColumns.RearYString = columnNames[7].ToLower(CultureInfo.InvariantCulture);
			dSimColumns.RearZString = columnNames[8].ToLower(CultureInfo.InvariantCulture);

			dSimColumns.FrontXYZString = columnNames[9].ToLower(CultureInfo.InvariantCulture);
			dSimColumns.RearXYZString = columnNames[10].ToLower(CultureInfo.InvariantCulture);

			return true;
		}

		/// <summary>
		/// Setup column indicies for frame operations based on numerals selected
		/// from the packaged file.
		/// </summary>
		/// <param name="columnNames">The columns to read</param>
		/// <returns>An error message the UI can display. The UI calls this method.</returns>
		public Boolean SetColumns(String[] columnNames)
		{
			if (dSimColumns.FromFile == null) {
				errorMessage = "Attempting to set columns before columns from file are known!";
				return false;
			}

			// All indexes are reset first, so a failed call leaves NumberToRead at -1.
			// OpenFileForReading then refuses to start.
			dSimColumns.NumberToRead = -1;
			dSimColumns.VehicleNumber = -1;
			dSimColumns.VehicleType = -1;
			dSimColumns.TimeStep = -1;
			dSimColumns.FrontX = -1;
			dSimColumns.FrontY = -1;
			dSimColumns.FrontZ = -1;
			dSimColumns.RearX = -1;
			dSimColumns.RearY = -1;
			dSimColumns.RearZ = -1;
			dSimColumns.FrontXYZ = -1;
			dSimColumns.RearXYZ = -1;
			coordinateCombo = VehicleCoordinateCombination.None;

			if (columnNames.Length < 3)
			{
				errorMessage = "Fewer than 3 column names specified!";
				return false;
			}

			// Header names are compared in lowercase. Two headers that differ only by case make
			// Add throw.
			Hashtable columnHash = new Hashtable(dSimColumns.FromFile.Length);
			for (Int32 i = 0; i < dSimColumns.FromFile.Length; i++)
				columnHash.Add(dSimColumns.FromFile[i].ToLower(CultureInfo.InvariantCulture), i);

			for (Int32 i = 0; i < columnNames.Length; i++)
			{
				columnNames[i] = columnNames[i].ToLower(CultureInfo.InvariantCulture);
				if (!columnHash.ContainsKey(columnNames[i]))
				{
					errorMessage = "The column [" + columnNames[i] + "] does not exist!";
					return false;
				}
			}

			// This sets up required columns to capture from file
			for (Int32 i = 0; i < columnNames.Length; i++)
			{
				if (String.Compare(columnNames[i], dSimColumns.VehicleNumberString, true, CultureInfo.InvariantCulture) == 0)
					dSimColumns.VehicleNumber = (Int32)columnHash[columnNames[i]];
				else if (String.Compare(columnNames[i], dSimColumns.VehicleTypeString, true, CultureInfo.InvariantCulture) == 0)
					dSimColumns.VehicleType = (Int32)columnHash[columnNames[i]];
				else if (String.Compare(columnNames[i], dSimColumns.TimeStepString, true, CultureInfo.InvariantCulture) == 0)
					dSimColumns.TimeStep = (Int32)columnHash[columnNames[i]];
				else if (String.Compare(columnNames[i], dSimColumns.FrontXString, true, CultureInfo.InvariantCulture) == 0)
					dSimColumns.FrontX = (Int32)columnHash[columnNames[i]];
				else if (String.Compare(columnNames[i], dSimColumns.FrontYString, true, CultureInfo.InvariantCulture) == 0)
					dSimColumns.FrontY = (Int32)columnHash[columnNames[i]];
				else if (String.Compare(columnNames[i], dSimColumns.FrontZString, true, CultureInfo.InvariantCulture) == 0)
					dSimColumns.FrontZ = (Int32)columnHash[columnNames[i]];
				else if (String.Compare(columnNames[i], dSimColumns.RearXString, true, CultureInfo.InvariantCulture) == 0)
					dSimColumns.RearX = (Int32)columnHash[columnNames[i]];
				else if (String.Compare(columnNames[i], dSimColumns.RearYString, true, CultureInfo.InvariantCulture) == 0)
					dSimColumns.RearY = (Int32)columnHash[columnNames[i]];
				else if (String.Compare(columnNames[i], dSimColumns.RearZString, true, CultureInfo.InvariantCulture) == 0)
					dSimColumns.RearZ = (Int32)columnHash[columnNames[i]];
				else if (String.Compare(columnNames[i], dSimColumns.FrontXYZString, true, CultureInfo.InvariantCulture) == 0)
					dSimColumns.FrontXYZ = (Int32)columnHash[columnNames[i]];
				else if (String.Compare(columnNames[i], dSimColumns.RearXYZString, true, CultureInfo.InvariantCulture) == 0)
					dSimColumns.RearXYZ = (Int32)columnHash[columnNames[i]];
			}

			// If invalid entries, or too few columns selected
			// at least some of the below columns need to be selected
			// rest are required regardless
			for (Int32 i = 0; i < columnNames.Length; i++)
			{
				// The loop body does not depend on i, so the checks run once whenever at least one
				// name was given.
				if (dSimColumns.VehicleNumber == -1)
				{
					errorMessage = "Mandatory Vehicle Number column name was not included!";
					return false;
				}
				if (dSimColumns.VehicleType == -1)
				{
					errorMessage = "Mandatory Vehicle Type column name was not included!";
					return false;
				}
				if (dSimColumns.TimeStep == -1)
				{
					errorMessage = "Mandatory Time Step column name was not included!";
					return false;
				}
			}
			// The combined columns are checked first and take precedence over separate X/Y/Z
			// selections. The remaining branches need an exact match of which columns are present
			// and which are absent.
			if (dSimColumns.FrontXYZ != -1 && dSimColumns.RearXYZ != -1)
			{
				coordinateCombo = VehicleCoordinateCombination.FrontAndRear2d;
				extractCoordinateMethod = new ExtractCoordinatesDelegate(ExtractCoordinatesFrontAndRearXYForVissim6AndHigher);
			}
			else if (dSimColumns.FrontX != -1 && dSimColumns.FrontY != -1 && dSimColumns.FrontZ != -1 && dSimColumns.RearX != -1 && dSimColumns.RearY != -1 && dSimColumns.RearZ != -1)
			{
				coordinateCombo = VehicleCoordinateCombination.FrontAndRear3d;
				extractCoordinateMethod = new ExtractCoordinatesDelegate(ExtractCoordinatesFrontAndRearXYZ);
			}
			else if (dSimColumns.FrontX !=-1 && dSimColumns.FrontY != -1 && dSimColumns.FrontZ == -1 && dSimColumns.RearX != -1 && dSimColumns.RearY != -1 && dSimColumns.RearZ == -1)
			{
				coordinateCombo = VehicleCoordinateCombination.FrontAndRear2d;
				extractCoordinateMethod = new ExtractCoordinatesDelegate(ExtractCoordinatesFrontAndRearXY);
			}
			else if (dSimColumns.FrontX != -1 && dSimColumns.FrontY != -1 && dSimColumns.FrontZ != -1 && dSimColumns.RearX == -1 && dSimColumns.RearY == -1 && dSimColumns.RearZ == -1)
			{
				coordinateCombo = VehicleCoordinateCombination.Front3d;
				extractCoordinateMethod = new ExtractCoordinatesDelegate(ExtractCoordinatesFrontXYZ);
			}
			else if (dSimColumns.FrontX != -1 && dSimColumns.FrontY != -1 && dSimColumns.FrontZ == -1 && dSimColumns.RearX == -1 && dSimColumns.RearY == -1 && dSimColumns.RearZ == -1)
			{
				coordinateCombo = VehicleCoordinateCombination.Front2d;
				extractCoordinateMethod = new ExtractCoordinatesDelegate(ExtractCoordinatesFrontXY);
			}
			else if (dSimColumns.FrontX == -1 && dSimColumns.FrontY == -1 && dSimColumns.FrontZ == -1 && dSimColumns.RearX != -1 && dSimColumns.RearY != -1 && dSimColumns.RearZ != -1)
			{
				coordinateCombo = VehicleCoordinateCombination.Rear3d;
				extractCoordinateMethod = new ExtractCoordinatesDelegate(ExtractCoordinatesRearXYZ);
			}
			else if (dSimColumns.FrontX == -1 && dSimColumns.FrontY == -1 && dSimColumns.FrontZ == -1 && dSimColumns.RearX != -1 && dSimColumns.RearY != -1 && dSimColumns.RearZ == -1)
			{
				coordinateCombo = VehicleCoordinateCombination.Rear2d;
				extractCoordinateMethod = new ExtractCoordinatesDelegate(ExtractCoordinatesRearXY);
			}

			// In addition to the above, we need some additional
			// columns filled out before continuing with (B)

			if (coordinateCombo == VehicleCoordinateCombination.None)
			{
				errorMessage = "Coordinate combination is not supported!";
				return false;
			}

			dSimColumns.NumberToRead = columnNames.Length;
			numColumnsToRead = columnNames.Length;

			// (B)
			return true;
		}
		#endregion reader methods

		#region testing dynamic alterations to scanning read

		/// <summary>
		/// Sets the best effort to a reading method appropriate
		/// for the amount of memory available - user can use the useReadOverride
		/// to force a way with large data sources on which ever system is running
		/// this application. The impact of doing a full read on the entire file
		/// is that the entire number of lines are read into a collection.
		/// </summary>
		private Boolean useSingleRead = false;
		private Boolean useReadOverride = false;
		private Boolean isFileFromVissim6OrLater = true;

		private void DetermineReadingMethod()
		{
			// With the override set, whatever UseSingleRead holds is kept unchanged.
			if (useReadOverride) return;
			useSingleRead = false;

			// A failed or zero memory reading keeps the two-pass read.
			if (availableMemorySize <= 0.0f)
				return;

			FileInfo fileInfo = new FileInfo(fileName);
			// Header column count divided by 100, times the number of columns read. For example,
			// 20 header columns with 5 read give 1.0, so a 50,000,000 byte file is estimated at
			// 50,000,000 rows. That estimate is compared against the free byte count below.
			float avgBytesPerRow = dSimColumns.FromFile.Length / 100f * numColumnsToRead;
			float rowsEstimate = fileInfo.Length / avgBytesPerRow;

			// allow for the operating system and other programs (the UI) to operate regardless
			// of whether the file would all fit in memory accuracy
			float spaceMinusPreserveAmount = availableMemorySize - preserveMemorySize * (availableMemorySize / 100f);
			if (rowsEstimate < spaceMinusPreserveAmount)
				useSingleRead = true;
		}
		#endregion testing dynamic alterations to scanning read

		/// <summary>
		/// If the user has not modified time ranges i.e. start, end, and time step interval,
		/// we can make a quick selection of the correct column extraction method to use delegate
		/// to.
		/// </summary>
		private void DetermineVehicleExtractionMethod()
		{
			// -1 is the "not set" marker for all three settings. Each combination of set and unset
			// values chooses a filter, so the filtering test is not repeated for every line.
			if (startTime == -1.0f && endTime == -1.0f && stepIncrement == -1.0f)
				extractVehicleMethod = new ExtractVehicleDelegate(ExtractVehiclesDefault);
			else if (startTime != -1.0f && endTime != -1.0f && stepIncrement != -1.0f)
				extractVehicleMethod = new ExtractVehicleDelegate(ExtractVehiclesWithStartAndEndAndStep);
			else if (startTime == -1.0f && endTime == -1.0f && stepIncrement != -1.0f)
				extractVehicleMethod = new ExtractVehicleDelegate(ExtractVehiclesWithStep);
			else if (startTime == -1.0f && endTime != -1.0f && stepIncrement != -1.0f)
				extractVehicleMethod = new ExtractVehicleDelegate(ExtractVehiclesWithEndAndStep);
			else if (startTime != -1.0f && endTime == -1.0f && stepIncrement != -1.0f)
				extractVehicleMethod = new ExtractVehicleDelegate(ExtractVehiclesWithStartAndStep);

			else if (startTime != -1.0f && endTime != -1.0f && stepIncrement == -1.0f)
				extractVehicleMethod = new ExtractVehicleDelegate(ExtractVehiclesWithStartAndEnd);
			else if (startTime != -1.0f && endTime == -1.0f && stepIncrement == -1.0f)
				extractVehicleMethod = new ExtractVehicleDelegate(ExtractVehiclesWithStart);
			else if (startTime == -1.0f && endTime != -1.0f && stepIncrement == -1.0f)
				extractVehicleMethod = new ExtractVehicleDelegate(ExtractVehiclesWithEnd);
			return;
		}

		/// <summary>
		/// The file has effectively three stages (including UI operations):
		///		(A) Start
		///		(B) Optional UI operation: the column (fields) have are selected
		///		    (i.e. which datum to extract e.g. vehicle number) 
		///		(C) Vehicle are parsed from the file open
		///		(D) Optional UI operation: select which vehicles to keep
		///		(E) All remaining vehicles are processed (shifted, scaled, trimmed) by user settings 
		/// </summary>
		/// <returns>The number of lines read, 0 if the file could not be opened for reading</returns>
		public Int64 Read()
		{
			DetermineReadingMethod();
			DetermineVehicleExtractionMethod();

			Int64 linesRead = Scan();
			
			// The order matters. The threshold is applied before and after trimming, because
			// time-range and interval filtering can push vehicles below it.
			RemoveVehiclesByStepThresholdCheck();
			ProcessVehiclesByTimeRange();
			ProcessVehiclesByStepIncrement(false);
			RemoveVehiclesByStepThreshold();

			return linesRead;
		}

		private Int64 Scan()
		{
			FileStream fileStream = null;
			TextReader fileReader = null;
			if (!OpenFileForReading(out fileStream, out fileReader))
				return 0;

			Int64 pctStep = SetProgressBarToFileSize();

			fileStream.Seek(offsetToData, SeekOrigin.Begin);
			Int64 linesRead = 0;
			try
			{
				if (useSingleRead)
					linesRead = ScanSingle(fileReader, pctStep);
				else 
					linesRead = ScanDouble(fileReader, pctStep);
			}
			finally
			{
				fileReader.Close();
				fileStream.Close();
			}
			
			
			if (controlProgressBar != null)
				controlProgressBar.Value = 0;
			
			return linesRead;
		}

		private Int64 ScanSingle(TextReader fileReader, Int64 percentStep)
		{
			Int64 onePercent = percentStep;
			Int64 linesRead = 0;
			Int64 bytesRead = 0;
			String accumLine;
			while ((accumLine = fileReader.ReadLine()) != null)
			{
				// (C)
				if (!String.IsNullOrEmpty(accumLine))
					ExtractVehicles(accumLine);
				
				// Overhead counting opertions negligable

				linesRead++;
				
				// the maximum length of the line and difference in location
				// from the underlying stream track where this algorithm is
				// on the physsical file, including linebreak,
				// so far as read from the buffered text reader below
				bytesRead += accumLine.Length + 2;
				
				if (controlProgressBar != null && bytesRead > onePercent)
				{
					// The bar is clamped at Maximum, because the per-line estimate can pass 100
					// before the end of the file.
					if (controlProgressBar.Value + 1 > controlProgressBar.Maximum)
						controlProgressBar.Value = controlProgressBar.Maximum;
					else
						controlProgressBar.Value += 1;
					onePercent += percentStep;
					// Lets the UI repaint during the long loop. Other UI events can also run at
					// this point.
					Application.DoEvents();
				}
			}
			return linesRead;
		}

		private Int64 ScanDouble(TextReader fileReader, Int64 percentStep)
		{
			Int64 onePercent = percentStep;
			Int64 linesRead = 0;
			Int64 bytesRead = 0;
			String accumLine;
			while ((accumLine = fileReader.ReadLine()) != null)
			{
				if (!String.IsNullOrEmpty(accumLine))
					// (C)
					ExtractVehicles(accumLine, linesRead);
				// Overhead counting opertions negligable

				linesRead++;

				// the maximum length of the line and difference in location
				// from the underlying stream track where this algorithm is
				// on the physsical file, including linebreak,
				// so far as read from the buffered text reader below
				bytesRead += accumLine.Length + 2;

				if (controlProgressBar != null && bytesRead > onePercent)
				{
					if (controlProgressBar.Value + 1 > controlProgressBar.Maximum)
						controlProgressBar.Value = controlProgressBar.Maximum;
					else
						controlProgressBar.Value += 1;
					onePercent += percentStep;
					Application.DoEvents();
				}
			}
			return linesRead;
		}

		/// <summary>
		/// Split a line into the columns. Check whether there are exactly the columns present that we need.
		/// Ignore it otherwise.
		/// </summary>
		/// <param name="line">a file line</param>
		/// <param name="lineNumber">the line number for reference</param>
		private void ExtractVehicles(String line, Int64 lineNumber)
		{
			string[] parts = line.Split(dataDelimiter);
			// Lines with fewer fields than the number of selected columns are skipped silently.
			if (parts.Length < dSimColumns.NumberToRead)
				return;

			extractVehicleMethod(parts, lineNumber);
		}

		/// <summary>
		/// Split a line into the columns. Check whether there are exactly the columns present that we need.
		/// Ignore it otherwise. This method does extra work when calling the method that
		/// extracst the vehicle coordinates columns
		/// </summary>
		/// <param name="line">a file line</param>
		private void ExtractVehicles(String line)
		{
			string[] parts = line.Split(dataDelimiter);
			if (parts.Length < dSimColumns.NumberToRead)
				return;

			// The order matters. The vehicle's step must be recorded before ExtractCoordinates
			// compares the line's time against the last step.
			extractVehicleMethod(parts, 0);
			ExtractCoordinates(parts);
		}

		private void ExtractVehiclesDefault(string[] parts, Int64 lineNumber)
		{
			UpdateOrCreateVehicle(parts, lineNumber);
		}

		private void ExtractVehiclesWithStartAndEnd(string[] parts, Int64 lineNumber)
		{
			float timeStepValue = float.Parse(parts[dSimColumns.TimeStep], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture);
			if (timeStepValue >= StartTime && timeStepValue <= EndTime)
				UpdateOrCreateVehicle(parts, lineNumber, timeStepValue);
		}
		private void ExtractVehiclesWithStart(string[] parts, Int64 lineNumber)
		{
			float timeStepValue = float.Parse(parts[dSimColumns.TimeStep], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture);
			if (timeStepValue >= StartTime)
				UpdateOrCreateVehicle(parts, lineNumber, timeStepValue);
		}
		private void ExtractVehiclesWithEnd(string[] parts, Int64 lineNumber)
		{
			float timeStepValue = float.Parse(parts[dSimColumns.TimeStep], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture);
			if (timeStepValue <= EndTime)
				UpdateOrCreateVehicle(parts, lineNumber, timeStepValue);
		}
		private void ExtractVehiclesWithStep(string[] parts, Int64 lineNumber)
		{
			float timeStepValue = float.Parse(parts[dSimColumns.TimeStep], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture);
			UpdateOrCreateVehicle(parts, lineNumber, timeStepValue, stepIncrement);
		}
		private void ExtractVehiclesWithStartAndEndAndStep(string[] parts, Int64 lineNumber)
		{
			float timeStepValue = float.Parse(parts[dSimColumns.TimeStep], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture);
			if (timeStepValue >= StartTime && timeStepValue <= EndTime)
				UpdateOrCreateVehicle(parts, lineNumber, timeStepValue, stepIncrement);
		}
		private void ExtractVehiclesWithEndAndStep(string[] parts, Int64 lineNumber)
		{
			float timeStepValue = float.Parse(parts[dSimColumns.TimeStep], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture);
			if (timeStepValue <= EndTime)
				UpdateOrCreateVehicle(parts, lineNumber, timeStepValue, stepIncrement);
		}
		private void ExtractVehiclesWithStartAndStep(string[] parts, Int64 lineNumber)
		{
			float timeStepValue = float.Parse(parts[dSimColumns.TimeStep], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture);
			if (timeStepValue >= StartTime)
				UpdateOrCreateVehicle(parts, lineNumber, timeStepValue, stepIncrement);
		}

		/// <summary>
		/// Update or create the vehicle, adding the values from the current split line
		/// </summary>
		/// <param name="parts">Columns from the current file line</param>
		/// <param name="lineNumber">the line number for reference</param>
		private void UpdateOrCreateVehicle(string[] parts, Int64 lineNumber)
		{
			Vehicle vehicle;
			int vehicleNumber = int.Parse(parts[dSimColumns.VehicleNumber], CultureInfo.InvariantCulture);

			// if the vehicle has not been encountered in the file scan, create a new reference
			if (!vehicleHash.ContainsKey(vehicleNumber))
			{
				// This overload passes the time column as its raw text, while the others pass the
				// value already parsed.
				vehicle = new Vehicle(vehicleNumber, parts[dSimColumns.VehicleType].TrimStart(), parts[dSimColumns.TimeStep]);
				// In the two-pass mode, line indexes are recorded for the second read. In the
				// single pass, the coordinate lists are allocated with room for 100 entries and
				// filled as the lines are read.
				if (!useSingleRead)
					vehicle.Lines.Add(lineNumber);
				else
					vehicle.InitializeCoordinates(100, coordinateCombo);

				Vehicles.Add(vehicle);
				vehicleHash.Add(vehicleNumber, vehicle);
								
				return;
			}

			// if the vehicle hash contains the vehicle add the step information
			vehicle = vehicleHash[vehicleNumber];
			// The time is parsed with the invariant culture and allows thousands separators, so
			// "1,234.5" reads as 1234.5.
			vehicle.Steps.Add(float.Parse(parts[dSimColumns.TimeStep], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture));
			if (!useSingleRead)
				vehicle.Lines.Add(lineNumber);
		}
		/// <summary>
		/// Update or create the vehicle, adding the values from the current split line
		/// </summary>
		/// <param name="parts">Columns from the current file line</param>
		/// <param name="lineNumber">the line number for reference</param>
		private void UpdateOrCreateVehicle(string[] parts, Int64 lineNumber, Single timeStepValue)
		{
			Vehicle vehicle;
			int vehicleNumber = int.Parse(parts[dSimColumns.VehicleNumber], CultureInfo.InvariantCulture);

			// if the vehicle has not been encountered in the file scan, create a new reference
			if (!vehicleHash.ContainsKey(vehicleNumber))
			{
				vehicle = new Vehicle(vehicleNumber, parts[dSimColumns.VehicleType].TrimStart(), timeStepValue);
				if (!useSingleRead)
					vehicle.Lines.Add(lineNumber);
				else
					vehicle.InitializeCoordinates(100, coordinateCombo);

				Vehicles.Add(vehicle);
				vehicleHash.Add(vehicleNumber, vehicle);
								
				return;
			}

			// if the vehicle hash contains the vehicle add the step information
			vehicle = vehicleHash[vehicleNumber];
			vehicle.Steps.Add(timeStepValue);
			if (!useSingleRead)
				vehicle.Lines.Add(lineNumber);
		}
		/// <summary>
		/// Update or create the vehicle, adding the values from the current split line
		/// </summary>
		/// <param name="parts">Columns from the current file line</param>
		/// <param name="lineNumber">the line number for reference</param>
		private void UpdateOrCreateVehicle(string[] parts, Int64 lineNumber, float timeStepValue, float step)
		{
			Vehicle vehicle;
			int vehicleNumber = int.Parse(parts[dSimColumns.VehicleNumber], CultureInfo.InvariantCulture);

			// if the vehicle has not been encountered in the file scan, create a new reference
			if (!vehicleHash.ContainsKey(vehicleNumber))
			{
				vehicle = new Vehicle(vehicleNumber, parts[dSimColumns.VehicleType].TrimStart(), timeStepValue);
				if (!useSingleRead)
					vehicle.Lines.Add(lineNumber);
				else
					vehicle.InitializeCoordinates(100, coordinateCombo);

				Vehicles.Add(vehicle);
				vehicleHash.Add(vehicleNumber, vehicle);
								
				return;
			}
			
			vehicle = vehicleHash[vehicleNumber];
			// A later row is kept only if its time equals the previous kept step plus the
			// increment, rounded to timeAccuracy decimals. For example, with a last step of 10.0,
			// an increment of 0.5 and an accuracy of 1, only 10.5 is accepted next. A missing row
			// at that time means no later row can match.
			if (timeStepValue == (float)Math.Round(vehicle.Steps[vehicle.Steps.Count - 1] + step, timeAccuracy))
			{
				vehicle.Steps.Add(timeStepValue);
				if (!useSingleRead)
					vehicle.Lines.Add(lineNumber);
			}
		}

		/// <summary>
		/// Populates appropriate empty values in the vehicle typed values; when already allocated, adds the values appropriately.
		/// Applies value conversions where necessary.
		/// </summary>
		/// <param name="line">Raw file line being processed</param>
		private void ExtractCoordinates(String line)
		{
			string[] parts = line.Split(dataDelimiter);
			Vehicle vehicle = null;

			int vehicleNumber = int.Parse(parts[dSimColumns.VehicleNumber], CultureInfo.InvariantCulture);
			if (vehicleHash.ContainsKey(vehicleNumber))
				vehicle = vehicleHash[vehicleNumber];
			else
				return;

			extractCoordinateMethod.Invoke(parts, vehicle);
		}

		/// <summary>
		/// Populates appropriate empty values in the vehicle typed values; when already allocated, adds the values appropriately.
		/// Only applies when the line's time step is the last step recorded for the vehicle.
		/// </summary>
		/// <param name="parts">Columns from the current file line</param>
		private void ExtractCoordinates(string[] parts)
		{
			Vehicle vehicle = null;

			int vehicleNumber = int.Parse(parts[dSimColumns.VehicleNumber], CultureInfo.InvariantCulture);
			if (vehicleHash.ContainsKey(vehicleNumber))
				vehicle = vehicleHash[vehicleNumber];
			else
				return;

			// Only the line whose time equals the vehicle's last recorded step gets coordinates.
			// The step-filtered extractors drop some lines without adding a step, and this check
			// skips those lines too, so the coordinate lists stay parallel to Steps. It relies on
			// extractVehicleMethod having run for the same line first.
			if (float.Parse(parts[dSimColumns.TimeStep], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture) != vehicle.Steps[vehicle.Steps.Count - 1]) return;
			
			extractCoordinateMethod.Invoke(parts, vehicle);
		}
		#region conversion routines for form and rear bumper coordinates

		delegate void ExtractCoordinatesDelegate(string[] parts, Vehicle vehicle);
		delegate void ExtractVehicleDelegate(string[] parts, Int64 lineNumber);

		/// <summary>
		/// Vissim 6 has a combined column for both coordinates; the values
		/// within each column are separated by spaces and only X and Y are used.
		/// </summary>
		/// <param name="parts"></param>
		/// <param name="vehicle"></param>
		private void ExtractCoordinatesFrontAndRearXYForVissim6AndHigher(string[] parts, Vehicle vehicle)
		{
			string[] frontXY = parts[dSimColumns.FrontXYZ].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			vehicle.AddFrontCoordinate2d(frontXY[0].TrimStart(), frontXY[1].TrimStart());

			string[] rearXY = parts[dSimColumns.RearXYZ].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			vehicle.AddRearCoordinate2d(rearXY[0].TrimStart(), rearXY[1].TrimStart());
		}

		/// <summary>
		/// Populates both X + Y and Z coordinates. The main difference between this and the 2D implmentation
		/// is that the Z coordinate is set with the respective Vehicle's coordinate Z value. This implementation
		/// is the 3D simulation implementation.
		/// </summary>
		private void ExtractCoordinatesFrontAndRearXYZ(string[] parts, Vehicle vehicle)
		{
			vehicle.AddFrontCoordinate3d(parts[dSimColumns.FrontX].TrimStart(), parts[dSimColumns.FrontY].TrimStart(), parts[dSimColumns.FrontZ].TrimStart());
			vehicle.AddRearCoordinate3d(parts[dSimColumns.RearX].TrimStart(), parts[dSimColumns.RearY].TrimStart(), parts[dSimColumns.RearZ].TrimStart());
		}

		/// <summary>
		/// Populates both X + Y coordinates. This implementation is the 2D simulation implementation.
		/// </summary>
		private void ExtractCoordinatesFrontAndRearXY(string[] parts, Vehicle vehicle)
		{
			vehicle.AddFrontCoordinate2d(parts[dSimColumns.FrontX].TrimStart(), parts[dSimColumns.FrontY].TrimStart());
			vehicle.AddRearCoordinate2d(parts[dSimColumns.RearX].TrimStart(), parts[dSimColumns.RearY].TrimStart());
		}

		/// <summary>
		/// Populates only X, Y, Z coordinates. This implementation is the 3D semi-simulation implementation.
		/// </summary>
		private void ExtractCoordinatesFrontXYZ(string[] parts, Vehicle vehicle)
		{
			vehicle.AddFrontCoordinate3d(parts[dSimColumns.FrontX].TrimStart(), parts[dSimColumns.FrontY].TrimStart(), parts[dSimColumns.FrontZ].TrimStart());
		}

		/// <summary>
		/// Populates only X + Y coordinates. This implementation is the 2D semi-simulation implementation.
		/// </summary>
		private void ExtractCoordinatesFrontXY(string[] parts, Vehicle vehicle)
		{
			vehicle.AddFrontCoordinate2d(parts[dSimColumns.FrontX].TrimStart(), parts[dSimColumns.FrontY].TrimStart());
		}
		
		/// <summary>
		/// Populates only the rear X, Y and Z coordinates.
		/// </summary>
		private void ExtractCoordinatesRearXYZ(string[] parts, Vehicle vehicle)
		{
			vehicle.AddRearCoordinate3d(parts[dSimColumns.RearX].TrimStart(), parts[dSimColumns.RearY].TrimStart(), parts[dSimColumns.RearZ].TrimStart());
		}
		
		/// <summary>
		/// Populates only the rear X and Y coordinates.
		/// </summary>
		private void ExtractCoordinatesRearXY(string[] parts, Vehicle vehicle)
		{
			vehicle.AddRearCoordinate2d(parts[dSimColumns.RearX].TrimStart(), parts[dSimColumns.RearY].TrimStart());
		}
		#endregion conversion routines for form and rear bumper coordinates

		#region processing and finalizing

		/// <summary>
		/// This method performs the following functions on the scanned vehicle data in this order:
		///		* Removes vehicles with records equal to or less than the stepThreshold value
		///		* User time range being made up of start and end ranges snapping at the step increment
		///		* User-forced check vehicles which can be modified via snap to step incremens (to create consistent vehicle records)
		///		* Removes vehicles with records equal to or less than the stepThreshold value
		/// </summary>
		/// <returns></returns>
		public Int64 ProcessImport()
		{
			Int64 totalLines = -1;

			// The same trimming sequence as in Read and FillSelection. Each step skips itself when
			// its setting is unchanged, so repeating it is cheap.
			RemoveVehiclesByStepThresholdCheck();
			ProcessVehiclesByTimeRange();
			ProcessVehiclesByStepIncrement(true);
			RemoveVehiclesByStepThreshold();

			// In the single-pass mode the coordinates were already read during the scan, so only
			// the time and shift adjustments remain.
			if (!useSingleRead)
			{
				// hash the vehicle raw data lines
				vehicleHash.Clear();
				lineHash.Clear();
				for (int i = 0; i < vehicles.Count; i++)
				{
					vehicleHash.Add(vehicles[i].Number, vehicles[i]);
					// Keys are data-line indexes from the scan. The value is unused, and the
					// dictionary serves as a set of the lines still needed. Add throws if the same
					// index appears twice.
					for (int j = 0; j < vehicles[i].Lines.Count; j++)
						lineHash.Add(vehicles[i].Lines[j], 0);
				}

				// (D)
				// (E)
				totalLines = ProcessImportRead();

				// clean up
				vehicleHash.Clear();
				// After this the two lookups are null, and only vehicles still holds data.
				vehicleHash = null;
				lineHash.Clear();
				lineHash = null;
				for (int i = 0; i < vehicles.Count; i++)
				{
					vehicles[i].TrimCoordinateLists();
					vehicles[i].ClearLines();
					// The line indexes are only needed for the second read, so they are released
					// here.
					vehicles[i].Lines = null;
				}
			}
			
			// assign any factors that are left to vehicles
			ProcessVehiclesTime();
			ShiftVehicleCoordinates();
			return totalLines;
		}

		private Int64 ProcessImportRead()
		{
			FileStream fileStream = null;
			TextReader fileReader = null;
			if (!OpenFileForReading(out fileStream, out fileReader))
				return 0;

			Int64 onePercent = SetProgressBarToFileSize();
			Int64 currentValue = onePercent;

			// allocate the coordinate lists sized to the remaining steps of each vehicle
			for (int i = 0; i < vehicles.Count; i++)
				vehicles[i].InitializeCoordinates(vehicles[i].Steps.Count, coordinateCombo);

			fileStream.Seek(offsetToData, SeekOrigin.Begin);

			Int64 linesRead = 0;
			Int64 totalBytes = 0;
			string line;
			try
			{
				while ((line = fileReader.ReadLine()) != null)
				{
					if (!String.IsNullOrEmpty(line))
						if (lineHash.ContainsKey(linesRead))
							ExtractCoordinates(line);
					// Empty lines are counted too, so these line indexes match the ones recorded
					// during the scan. Both passes start counting at 0 from the same offset, and the
					// keys in lineHash depend on that.
					linesRead++;
				

					// the maximum length of the line and difference in location
					// from the underlying stream track where this algorithm is
					// on the physsical file, including linebreak,
					// so far as read from the buffered text reader below
					totalBytes += line.Length + 2;

					if (controlProgressBar != null && totalBytes > currentValue)
					{
						if (controlProgressBar.Value + 1 > controlProgressBar.Maximum)
							controlProgressBar.Value = controlProgressBar.Maximum;
						else
							controlProgressBar.Value += 1;
						currentValue += onePercent;
						Application.DoEvents();
					}
				}
			}
			finally
			{
				fileReader.Close();
				fileStream.Close();
			}

			if (controlProgressBar != null)
				controlProgressBar.Value = 0;
			return linesRead;
		}

		/// <summary>
		/// For the ListView control containing the vehicles and selectig which of them to keep under the
		/// current range operations.
		/// </summary>
		/// <returns></returns>
		public Boolean FillSelection(Boolean selectAll)
		{
			if (controlSelectionListView == null || controlVehTypeListView == null)
			{
				errorMessage = "ListView controls have not been assigned!";
				return false;
			}

			RemoveVehiclesByStepThresholdCheck();
			ProcessVehiclesByTimeRange();
			ProcessVehiclesByStepIncrement(true);
			RemoveVehiclesByStepThreshold();

			// Populate the select vehicle UI list
			if (vehicles.Count > 0)
			{
				controlSelectionListView.BeginUpdate();
				controlSelectionListView.Items.Clear();

				for (int i = 0; i < vehicles.Count; i++)
				{
					ListViewItem item = new ListViewItem(vehicles[i].Number.ToString(CultureInfo.InvariantCulture));
					item.Name = vehicles[i].TypeString;
					item.SubItems.Add(vehicles[i].TypeString);
					item.SubItems.Add(vehicles[i].Steps[0].ToString(CultureInfo.InvariantCulture));
					item.SubItems.Add(vehicles[i].Steps[vehicles[i].Steps.Count - 1].ToString(CultureInfo.InvariantCulture));
					item.SubItems.Add(vehicles[i].Steps.Count.ToString(CultureInfo.InvariantCulture));
					item.Tag = vehicles[i];
					// The check state is set as each item is built, so a second pass over the list
					// is not needed.
					item.Checked = selectAll;	// saves reiterating the list checking each items state
					item.ImageIndex = 0;
					controlSelectionListView.Items.Add(item);
				}
				controlSelectionListView.EndUpdate();

				// Populate the vehicle type UI list
				Dictionary<String, Int32> typeCount = new Dictionary<String, Int32>();
				for (int i = 0; i < vehicles.Count; i++)
				{
					if (typeCount.ContainsKey(vehicles[i].TypeString))
						typeCount[vehicles[i].TypeString]++;
					else
						typeCount.Add(vehicles[i].TypeString, 1);
				}

				controlVehTypeListView.BeginUpdate();
				controlVehTypeListView.Items.Clear();
				foreach (KeyValuePair<String, Int32> item in typeCount)
				{
					ListViewItem newItem = new ListViewItem(item.Key);
					newItem.Name = item.Key;
					newItem.SubItems.Add(item.Value.ToString());
					newItem.SubItems.Add("");
					newItem.ImageIndex = 0;
					controlVehTypeListView.Items.Add(newItem);
				}
				controlVehTypeListView.EndUpdate();
				typeCount.Clear();
				typeCount = null;
			}
			return true;
		}

		/// <summary>
		/// Called after the user has made a selection in the UI. Iterates the items and
		/// removes an unchecked items from the active list. These vehicles are no
		/// longer manipulated from that point on.
		/// </summary>
		public Boolean SetSelection()
		{
			if (controlSelectionListView == null)
			{
				errorMessage = "ListView control has not been assigned!";
				return false;
			}

			for (int i = 0; i < controlSelectionListView.Items.Count; i++)
			{
				Vehicle vehicle = controlSelectionListView.Items[i].Tag as Vehicle;
				if (!controlSelectionListView.Items[i].Checked)
				{
					vehicle.ClearAll();
					// Removal is by reference. The list item's Tag is the same object as in
					// vehicles.
					vehicles.Remove(vehicle);
				}
				controlSelectionListView.Items[i].Tag = null;
			}
			return true;
		}
		#endregion processing and finalizing

		#region internal support methods

		/// <summary>
		/// Start end range steps snapping to same time step interval
		/// </summary>
		private int ProcessVehiclesByTimeRange()
		{
			int countA = 0, countB = 0;
			// Trimming is only repeated when start or end has changed since the last run. A value
			// of -1 means the bound is unset and is never applied.
			if (previousStartTime != startTime && startTime != -1 && previousEndTime != endTime && endTime != -1)
			{
				countA = ProcessVehiclesByTimeStart();
				countB = ProcessVehiclesByTimeEnd();
				previousStartTime = startTime;
				previousEndTime = endTime;
			}
			else if (previousStartTime != startTime && startTime != -1)
			{
				countA = ProcessVehiclesByTimeStart();
				previousStartTime = startTime;
			}
			else if (previousEndTime != endTime && endTime != -1)
			{
				countA = ProcessVehiclesByTimeEnd();
				previousEndTime = endTime;
			}
			
			if (countB > countA)
				countA = countB;
			return countA;
		}

		/// <summary>
		/// Internally used to execute the start timestep change
		/// </summary>
		private int ProcessVehiclesByTimeStart()
		{
			int collections = 0;
			List<Vehicle> removeList = new List<Vehicle>();
			for (Int32 i = 0; i < vehicles.Count; i++)
			{
				// If the range is beyond the entire step collection
				// remove the vehicle and continue the iteration
				if (vehicles[i].Steps[vehicles[i].Steps.Count - 1] < startTime)
				{
					removeList.Add(vehicles[i]);
					continue;
				}

				// Else, look for the element in the
				// list closest to the selected start time
				// index 1 is the first step in lieu of index 0 - 1
				int compareStep = vehicles[i].Steps.Count - 1;
				for (int j = 0; j < vehicles[i].Steps.Count; j++)
				{
					if (vehicles[i].Steps[j] > startTime)
					{
						// Keeps the last step at or before startTime by removing everything before
						// it. For example, steps 0, 1, 2, 3 with a start of 1.5 find j = 2, so
						// only index 0 is removed and 1.0 is kept. If no step is later than
						// startTime, only the last step is kept.
						compareStep = j - 1;
						break;
					}
				}
							
				// Remove the seleced and range and collapse the lists
				// Else leave them as they are
				if (compareStep > 0)
				{
					collections++;
					vehicles[i].RemoveRange(0, compareStep, useSingleRead);
				}
			}

			// If there are any vehicles no longer with any steps
			// in the range time, remove them in advance of adding the count
			// into the total number of collections.
			if (removeList.Count > 0)
			{
				for (int i = 0; i < removeList.Count; i++)
				{
					removeList[i].ClearAll();
					vehicles.Remove(removeList[i]);
				}
				collections += removeList.Count;
			}
			removeList.Clear();
			return collections;
		}

		/// <summary>
		/// Internally used to execute the end timestep change
		/// </summary>
		private int ProcessVehiclesByTimeEnd()
		{
			int collections = 0;
			List<Vehicle> removeList = new List<Vehicle>();
			for (Int32 i = 0; i < vehicles.Count; i++)
			{
				// If the range is beyond the entire step collection
				// remove the vehicle and continue the iteration
				if (vehicles[i].Steps[0] > endTime)
				{
					removeList.Add(vehicles[i]);
					continue;
				}

				// Else, look for the element in the
				// list closest to the selected end time
				// index count - 1 is the last step
				int compareStep = 0;
				for (int j = 0; j < vehicles[i].Steps.Count; j++)
				{
					if (vehicles[i].Steps[j] > endTime)
					{
						// Removes from the first step after endTime to the end, so steps equal to
						// endTime are kept. If the first step is already later, the vehicle was
						// handled above.
						compareStep = j;
						break;
					}
				}
							
				// Remove the seleced and range and collapse the lists
				// The range should be removed from the endTime since the endTime is inclusive
				// Else leave them as they are
				if (compareStep > 0)
				{
					collections++;
					vehicles[i].RemoveRange(compareStep, vehicles[i].Steps.Count - compareStep, useSingleRead);
				}
			}

			// If there are any vehicles no longer with any steps
			// in the range time, remove them in advance of adding the count
			// into the total number of collections.
			if (removeList.Count > 0)
			{
				for (int i = 0; i < removeList.Count; i++)
				{
					removeList[i].ClearAll();
					vehicles.Remove(removeList[i]);
				}
				collections += removeList.Count;
			}
			removeList.Clear();			

			return collections;
		}

		/// <summary>
		/// This method while time consuming over large periods
		/// identifies in each vehicle time steps matching the user-defined interval at which
		/// time steps should occur. This snaps all time steps to the desired interval of time.
		/// Note that this check does not prevent recurrance on repeated calls to the method so allows
		/// for the use to change the interval.
		/// </summary>
		private int ProcessVehiclesByStepIncrement(bool useProgress)
		{
			// Skipped when the increment is unchanged or unset (-1). Otherwise
			// previousStepIncrement is updated at the end, so the next call with the same value
			// does nothing.
			if (previousStepIncrement == StepIncrement || StepIncrement == -1) return 0;

			if (useProgress && controlProgressBar != null)
			{
				controlProgressBar.Value = 0;
				controlProgressBar.Minimum = 0;
				controlProgressBar.Maximum = vehicles.Count;
				controlProgressBar.Step = 1;
			}

			int collectionsToReset = 0;
			for (int i = 0; i < vehicles.Count; i++)
			{
				if (vehicles[i].Steps.Count > 0)
				{
					List<int> stepIndexesToKeep = new List<Int32>(vehicles[i].Steps.Count);
					float step = vehicles[i].Steps[0];

					for (int j = 0; j < vehicles[i].Steps.Count; j++)
					{
						// Walks a grid that starts at the vehicle's first step and advances by
						// StepIncrement each time a match is found. For example, steps 0.0, 0.1,
						// ..., 1.0 with an increment of 0.5 keep indexes 0, 5 and 10. The
						// comparison is exact after rounding, so a time that is off the grid ends
						// all further matches for that vehicle.
						if (vehicles[i].Steps[j] == (float)Math.Round(step, timeAccuracy))
						{
							stepIndexesToKeep.Add(j);
							// The float sum builds up representation error. The rounding on the
							// compare above absorbs this only while the error stays below half of
							// the last kept decimal.
							step += StepIncrement;	// + conversions to double..
						}
					}

					stepIndexesToKeep.TrimExcess();
					if (stepIndexesToKeep.Count != vehicles[i].Steps.Count)
					{
						vehicles[i].RemoveByStepInterval(stepIndexesToKeep, useSingleRead);
						collectionsToReset++;
					}

					stepIndexesToKeep.Clear();
					stepIndexesToKeep = null;
				}

				if (useProgress && controlProgressBar != null)
				{
					controlProgressBar.Value++;
					Application.DoEvents();
				}
			}

			if (useProgress && controlProgressBar != null)
				controlProgressBar.Value = 0;

			previousStepIncrement = StepIncrement;
			return collectionsToReset;
		}

		/// <summary>
		/// Removes vehicles by step count. Provided in case there is overhead in the animation accessing
		/// time-based queues which might be empty.
		/// </summary>
		private int RemoveVehiclesByStepThresholdCheck()
		{
			int ret = 0;
			// Only reacts to a changed threshold. RemoveVehiclesByStepThreshold runs again
			// unconditionally at the end of Read, FillSelection and ProcessImport.
			if (previousStepThreshold != stepThreshold)
			{
				if (stepThreshold != 0)
					ret = RemoveVehiclesByStepThreshold();
				previousStepThreshold = stepThreshold;
			}
			return ret;
		}

		private int RemoveVehiclesByStepThreshold()
		{
			if (stepThreshold == 0)
				return 0;

			List<Vehicle> removeList = new List<Vehicle>();
			for (int i = 0; i < vehicles.Count; i++)
			{
				// Strictly fewer, so a vehicle with exactly stepThreshold steps is kept. A
				// threshold of 0 disables the removal.
				if (vehicles[i].Steps.Count < stepThreshold)
				{
					removeList.Add(vehicles[i]);
				}
			}

			int ret = removeList.Count;
			if (ret > 0)
			{
				for (int i = 0; i < removeList.Count; i++)
				{
					removeList[i].ClearAll();
					vehicles.Remove(removeList[i]);
				}
			}
			removeList.Clear();
			return ret;			
		}


		/// <summary>
		/// Multiplies or not multiplies model time by the speed
		/// multiplier to either shorten or lengthen the model time
		/// resulting in faster and slower animations (respectively.)
		/// </summary>
		private void ProcessVehiclesTime()
		{
			if (speedMultiplier != 1.0f)
			{
				for (int i = 0; i < vehicles.Count; i++)
				{
					for (int j = 0; j < vehicles[i].Steps.Count; j++)
					{
						// Division, so 0.5 halves each time value's divisor and doubles the times;
						// for example, 10 becomes 20. A multiplier of 0 would give infinity.
						vehicles[i].Steps[j] /= speedMultiplier;
					}
				}
			}

			// The shift is applied after the speed scaling, so for example 10 / 2 + 5 gives 10,
			// not 7.5.
			if (shiftTime != 0)
			{
				for (int i = 0; i < vehicles.Count; i++)
				{
					for (int j = 0; j < vehicles[i].Steps.Count; j++)
						vehicles[i].Steps[j] += shiftTime;
				}
			}
		}

		/// <summary>
		/// Query the selected vehicle type and if requested, adjust it by the
		/// shift value provided along whatever axes necessary. The coordinateCombo
		/// named supported VehicleCoordinateCombination, set in SetColumns method,
		/// determines which of the front and rear coordinates are shifted.
		/// The shifting occurs after all IO has been completed.
		/// </summary>
		private void ShiftVehicleCoordinates()
		{
			// The shift covers only the coordinate lists that coordinateCombo fills. Z values are
			// never shifted.
			if (shiftX == 0 && shiftY == 0) return;
			switch (coordinateCombo)
			{
				case VehicleCoordinateCombination.FrontAndRear2d:
				case VehicleCoordinateCombination.FrontAndRear3d:
					if (shiftX != 0)
					{
						ShiftVehicleCoordinatesFrontX();
						ShiftVehicleCoordinatesRearX();
					}

					if (shiftY != 0)
					{
						ShiftVehicleCoordinatesFrontY();
						ShiftVehicleCoordinatesRearY();
					}
					break;
				case VehicleCoordinateCombination.Front2d:
				case VehicleCoordinateCombination.Front3d:
					if (shiftX != 0)
						ShiftVehicleCoordinatesFrontX();

					if (shiftY != 0)
						ShiftVehicleCoordinatesFrontY();
					break;
				case VehicleCoordinateCombination.Rear2d:
				case VehicleCoordinateCombination.Rear3d:
					if (shiftX != 0)
						ShiftVehicleCoordinatesRearX();

					if (shiftY != 0)
						ShiftVehicleCoordinatesRearY();
					break;
			}
		}

		private void ShiftVehicleCoordinatesFrontX()
		{

			for (int i = 0; i < vehicles.Count; i++)
				for (int j = 0; j < vehicles[i].Fx.Count; j++)
					vehicles[i].Fx[j] += shiftX;
		}

		private void ShiftVehicleCoordinatesFrontY()
		{
			for (int i = 0; i < vehicles.Count; i++)
				for (int j = 0; j < vehicles[i].Fy.Count; j++)
					vehicles[i].Fy[j] += shiftY;
		}

		private void ShiftVehicleCoordinatesRearX()
		{
			for (int i = 0; i < vehicles.Count; i++)
				for (int j = 0; j < vehicles[i].Rx.Count; j++)
					vehicles[i].Rx[j] += shiftX;
		}

		private void ShiftVehicleCoordinatesRearY()
		{
			for (int i = 0; i < vehicles.Count; i++)
				for (int j = 0; j < vehicles[i].Ry.Count; j++)
					vehicles[i].Ry[j] += shiftY;
		}
		#endregion internal support methods

		#region external support methods

		public float[] GetVehicleDataRaw(int vehicleIndex)
		{
			// Seven slots per step: time, Fx, Fy, Fz, Rx, Ry, Rz. Slots without a column for the
			// current combination stay 0.
			float[] retVal = new float[7 * vehicles[vehicleIndex].Steps.Count];
			int vc;
			int rc;
			switch (coordinateCombo)
			{
				case VehicleCoordinateCombination.Front2d:
					vc = 0;
					rc = 0;
					while (vc < vehicles[vehicleIndex].Steps.Count)
					{
						retVal[rc] = vehicles[vehicleIndex].Steps[vc];
						retVal[rc + 1] = vehicles[vehicleIndex].Fx[vc];
						retVal[rc + 2] = vehicles[vehicleIndex].Fy[vc];
						vc++;
						rc += 7;
					}
					break;
				case VehicleCoordinateCombination.Rear2d:
					vc = 0;
					rc = 0;
					while (vc < vehicles[vehicleIndex].Steps.Count)
					{
						retVal[rc] = vehicles[vehicleIndex].Steps[vc];
						retVal[rc + 4] = vehicles[vehicleIndex].Rx[vc];
						retVal[rc + 5] = vehicles[vehicleIndex].Ry[vc];
						vc++;
						rc += 7;
					}
					break;
				case VehicleCoordinateCombination.Front3d:
					vc = 0;
					rc = 0;
					while (vc < vehicles[vehicleIndex].Steps.Count)
					{
						retVal[rc] = vehicles[vehicleIndex].Steps[vc];
						retVal[rc + 1] = vehicles[vehicleIndex].Fx[vc];
						retVal[rc + 2] = vehicles[vehicleIndex].Fy[vc];
						retVal[rc + 3] = vehicles[vehicleIndex].Fz[vc];
						vc++;
						rc += 7;
					}
					break;
				case VehicleCoordinateCombination.Rear3d:
					vc = 0;
					rc = 0;
					while (vc < vehicles[vehicleIndex].Steps.Count)
					{
						retVal[rc] = vehicles[vehicleIndex].Steps[vc];
						retVal[rc + 4] = vehicles[vehicleIndex].Rx[vc];
						retVal[rc + 5] = vehicles[vehicleIndex].Ry[vc];
						retVal[rc + 6] = vehicles[vehicleIndex].Rz[vc];
						vc++;
						rc += 7;
					}
					break;
				case VehicleCoordinateCombination.FrontAndRear2d:
					vc = 0;
					rc = 0;
					while (vc < vehicles[vehicleIndex].Steps.Count)
					{
						retVal[rc] = vehicles[vehicleIndex].Steps[vc];
						retVal[rc + 1] = vehicles[vehicleIndex].Fx[vc];
						retVal[rc + 2] = vehicles[vehicleIndex].Fy[vc];
						retVal[rc + 4] = vehicles[vehicleIndex].Rx[vc];
						retVal[rc + 5] = vehicles[vehicleIndex].Ry[vc];
						vc++;
						rc += 7;
					}
					break;
				case VehicleCoordinateCombination.FrontAndRear3d:
					vc = 0;
					rc = 0;
					while (vc < vehicles[vehicleIndex].Steps.Count)
					{
						retVal[rc] = vehicles[vehicleIndex].Steps[vc];
						retVal[rc + 1] = vehicles[vehicleIndex].Fx[vc];
						retVal[rc + 2] = vehicles[vehicleIndex].Fy[vc];
						retVal[rc + 3] = vehicles[vehicleIndex].Fz[vc];
						retVal[rc + 4] = vehicles[vehicleIndex].Rx[vc];
						retVal[rc + 5] = vehicles[vehicleIndex].Ry[vc];
						retVal[rc + 6] = vehicles[vehicleIndex].Rz[vc];
						vc++;
						rc += 7;
					}
					break;
			}
			return retVal;
		}


		/// <summary>
		/// Query the selected vehicle collections in the selected range
		/// time in sequence of the vehicle's time steps.
		/// </summary>
		/// <param name="vehicleIndex">0-based (array) vehicle number</param>
		/// <returns>Five values per step: time, X, Y, Z and rotation in degrees</returns>
		public float[] GetVehicleData(int vehicleIndex)
		{
			// Five slots per step: time, X, Y, Z and heading. In the single-end cases the heading
			// stays 0, and in the 2d cases so does Z.
			float[] retVal = new float[5 * vehicles[vehicleIndex].Steps.Count];
			int vc;
			int rc;
			switch (coordinateCombo)
			{
				case VehicleCoordinateCombination.Front2d:
					vc = 0;
					rc = 0;
					while (vc < vehicles[vehicleIndex].Steps.Count)
					{
						retVal[rc] = vehicles[vehicleIndex].Steps[vc];
						retVal[rc + 1] = vehicles[vehicleIndex].Fx[vc];
						retVal[rc + 2] = vehicles[vehicleIndex].Fy[vc];
						vc++;
						rc += 5;
					}
					break;
				case VehicleCoordinateCombination.Rear2d:
					vc = 0;
					rc = 0;
					while (vc < vehicles[vehicleIndex].Steps.Count)
					{
						retVal[rc] = vehicles[vehicleIndex].Steps[vc];
						retVal[rc + 1] = vehicles[vehicleIndex].Rx[vc];
						retVal[rc + 2] = vehicles[vehicleIndex].Ry[vc];
						vc++;
						rc += 5;
					}
					break;
				case VehicleCoordinateCombination.Front3d:
					vc = 0;
					rc = 0;
					while (vc < vehicles[vehicleIndex].Steps.Count)
					{
						retVal[rc] = vehicles[vehicleIndex].Steps[vc];
						retVal[rc + 1] = vehicles[vehicleIndex].Fx[vc];
						retVal[rc + 2] = vehicles[vehicleIndex].Fy[vc];
						retVal[rc + 3] = vehicles[vehicleIndex].Fz[vc];
						vc++;
						rc += 5;
					}
					break;
				case VehicleCoordinateCombination.Rear3d:
					vc = 0;
					rc = 0;
					while (vc < vehicles[vehicleIndex].Steps.Count)
					{
						retVal[rc] = vehicles[vehicleIndex].Steps[vc];
						retVal[rc + 1] = vehicles[vehicleIndex].Rx[vc];
						retVal[rc + 2] = vehicles[vehicleIndex].Ry[vc];
						retVal[rc + 3] = vehicles[vehicleIndex].Rz[vc];
						vc++;
						rc += 5;
					}
					break;
				case VehicleCoordinateCombination.FrontAndRear2d:
					vc = 0;
					rc = 0;
					while (vc < vehicles[vehicleIndex].Steps.Count)
					{
						retVal[rc] = vehicles[vehicleIndex].Steps[vc];
						// Gives Fx + (Fx - Rx) / 2, which lies half the front-to-rear distance
						// beyond the front point. For example, Fx = 10 and Rx = 6 give 12.
						retVal[rc + 1] = vehicles[vehicleIndex].Fx[vc] + (vehicles[vehicleIndex].Fx[vc] - vehicles[vehicleIndex].Rx[vc]) / 2;
						retVal[rc + 2] = vehicles[vehicleIndex].Fy[vc] + (vehicles[vehicleIndex].Fy[vc] - vehicles[vehicleIndex].Ry[vc]) / 2;
						retVal[rc + 4] = GetStepRotationDegreesFloat(vehicles[vehicleIndex].Fx[vc] - vehicles[vehicleIndex].Rx[vc], vehicles[vehicleIndex].Fy[vc] - vehicles[vehicleIndex].Ry[vc]);
						vc++;
						rc += 5;
					}
					break;
				case VehicleCoordinateCombination.FrontAndRear3d:
					vc = 0;
					rc = 0;
					while (vc < vehicles[vehicleIndex].Steps.Count)
					{
						retVal[rc] = vehicles[vehicleIndex].Steps[vc];
						retVal[rc + 1] = vehicles[vehicleIndex].Fx[vc] + (vehicles[vehicleIndex].Fx[vc] - vehicles[vehicleIndex].Rx[vc]) / 2;
						retVal[rc + 2] = vehicles[vehicleIndex].Fy[vc] + (vehicles[vehicleIndex].Fy[vc] - vehicles[vehicleIndex].Ry[vc]) / 2;
						retVal[rc + 3] = vehicles[vehicleIndex].Fz[vc] + (vehicles[vehicleIndex].Fz[vc] - vehicles[vehicleIndex].Rz[vc]) / 2;
						retVal[rc + 4] = GetStepRotationDegreesFloat(vehicles[vehicleIndex].Fx[vc] - vehicles[vehicleIndex].Rx[vc], vehicles[vehicleIndex].Fy[vc] - vehicles[vehicleIndex].Ry[vc]);
						vc++;
						rc += 5;
					}
					break;
			}
			return retVal;
		}

		public float[] GetVehicleDataQuat(int vehicleIndex)
		{
			// Six slots per step: time, X, Y, Z and the quaternion z and w. In the single-end
			// cases the quaternion slots stay 0.
			float[] retVal = new float[6 * vehicles[vehicleIndex].Steps.Count];
			int vc;
			int rc;
			switch (coordinateCombo)
			{
				case VehicleCoordinateCombination.Front2d:
					vc = 0;
					rc = 0;
					while (vc < vehicles[vehicleIndex].Steps.Count)
					{
						retVal[rc] = vehicles[vehicleIndex].Steps[vc];
						retVal[rc + 1] = vehicles[vehicleIndex].Fx[vc];
						retVal[rc + 2] = vehicles[vehicleIndex].Fy[vc];
						vc++;
						rc += 6;
					}
					break;
				case VehicleCoordinateCombination.Rear2d:
					vc = 0;
					rc = 0;
					while (vc < vehicles[vehicleIndex].Steps.Count)
					{
						retVal[rc] = vehicles[vehicleIndex].Steps[vc];
						retVal[rc + 1] = vehicles[vehicleIndex].Rx[vc];
						retVal[rc + 2] = vehicles[vehicleIndex].Ry[vc];
						vc++;
						rc += 6;
					}
					break;
				case VehicleCoordinateCombination.Front3d:
					vc = 0;
					rc = 0;
					while (vc < vehicles[vehicleIndex].Steps.Count)
					{
						retVal[rc] = vehicles[vehicleIndex].Steps[vc];
						retVal[rc + 1] = vehicles[vehicleIndex].Fx[vc];
						retVal[rc + 2] = vehicles[vehicleIndex].Fy[vc];
						retVal[rc + 3] = vehicles[vehicleIndex].Fz[vc];
						vc++;
						rc += 6;
					}
					break;
				case VehicleCoordinateCombination.Rear3d:
					vc = 0;
					rc = 0;
					while (vc < vehicles[vehicleIndex].Steps.Count)
					{
						retVal[rc] = vehicles[vehicleIndex].Steps[vc];
						retVal[rc + 1] = vehicles[vehicleIndex].Rx[vc];
						retVal[rc + 2] = vehicles[vehicleIndex].Ry[vc];
						retVal[rc + 3] = vehicles[vehicleIndex].Rz[vc];
						vc++;
						rc += 6;
					}
					break;
				case VehicleCoordinateCombination.FrontAndRear2d:
					vc = 0;
					rc = 0;
					while (vc < vehicles[vehicleIndex].Steps.Count)
					{
						double thisDegree = GetStepRotationDegreesDouble(vehicles[vehicleIndex].Fx[vc] - vehicles[vehicleIndex].Rx[vc],
							vehicles[vehicleIndex].Fy[vc] - vehicles[vehicleIndex].Ry[vc]);
						// Degrees are converted back to radians for the half-angle sine and
						// cosine.
						float[] quat = GetQuaternionZW(thisDegree * (Math.PI / 180.0));
						retVal[rc] = vehicles[vehicleIndex].Steps[vc];
						retVal[rc + 1] = vehicles[vehicleIndex].Fx[vc] + (vehicles[vehicleIndex].Fx[vc] - vehicles[vehicleIndex].Rx[vc]) / 2.0f;
						retVal[rc + 2] = vehicles[vehicleIndex].Fy[vc] + (vehicles[vehicleIndex].Fy[vc] - vehicles[vehicleIndex].Ry[vc]) / 2.0f;
						retVal[rc + 4] = quat[0];
						retVal[rc + 5] = quat[1];
						vc++;
						rc += 6;
					}
					break;
				case VehicleCoordinateCombination.FrontAndRear3d:
					vc = 0;
					rc = 0;
					while (vc < vehicles[vehicleIndex].Steps.Count)
					{
						double thisDegree = GetStepRotationDegreesDouble(vehicles[vehicleIndex].Fx[vc] - vehicles[vehicleIndex].Rx[vc],
							vehicles[vehicleIndex].Fy[vc] - vehicles[vehicleIndex].Ry[vc]);
						float[] quat = GetQuaternionZW(thisDegree * (Math.PI / 180.0));
						retVal[rc] = vehicles[vehicleIndex].Steps[vc];
						retVal[rc + 1] = vehicles[vehicleIndex].Fx[vc] + (vehicles[vehicleIndex].Fx[vc] - vehicles[vehicleIndex].Rx[vc]) / 2.0f;
						retVal[rc + 2] = vehicles[vehicleIndex].Fy[vc] + (vehicles[vehicleIndex].Fy[vc] - vehicles[vehicleIndex].Ry[vc]) / 2.0f;
						retVal[rc + 3] = vehicles[vehicleIndex].Fz[vc] + (vehicles[vehicleIndex].Fz[vc] - vehicles[vehicleIndex].Rz[vc]) / 2.0f;
						retVal[rc + 4] = quat[0];
						retVal[rc + 5] = quat[1];
						vc++;
						rc += 6;
					}
					break;
			}
			return retVal;
		}

		public float[] GetQuaternionZW(double heading)
		{
			// used for z and w coordinates
			//Z = sin(heading/2)
			//W = cos(heading/2)

			// V = [x;y;z] = axis * sin(angle/2)
			// w = cos (angle/2)
			return new float[] { (float)Math.Sin(heading / 2.0), (float)Math.Cos(heading / 2.0)};
		}

		private static double GetStepRotationDegreesDouble(float x, float y)
		{
			// Converts the rear-to-front vector to degrees. If y >= 0 the result is 180 -
			// atan(x/y), and otherwise 360 - atan(x/y). For example, (0, 1) gives 180, (0, -1)
			// gives 360, and (1, 0) gives 90 because x/0 is +infinity. (0, 0) gives NaN.
			if (y >= 0)
				return ((Math.PI) - Math.Atan(x / y)) * (180.0 / (Math.PI));
			else
				return ((2.0 * Math.PI) - Math.Atan(x / y)) * (180.0 / (Math.PI));
		}

		private static float GetStepRotationDegreesFloat(float x, float y)
		{
			return (float)GetStepRotationDegreesDouble(x, y);
		}

		#endregion external support methods

		/// <summary>
		/// Closes down the object and clears all vehicle collections.
		/// </summary>
		public void Destroy()
		{
			// Null checks are needed because ProcessImport may already have set the lookups to
			// null.
			if (vehicleHash != null)
				vehicleHash.Clear();

			if (lineHash != null)
				lineHash.Clear();

			if (vehicles != null)
			{
				for (int i = 0; i < vehicles.Count; i++)
					vehicles[i].ClearAll();
				vehicles.Clear();
			}
		}
	}
}
