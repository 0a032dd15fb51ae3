/*
 * Declares a struct that holds a string array, a count, and a string and an int for each of eleven
 * vehicle attributes, plus an enum of coordinate combinations.
 */
namespace ObreRel.DSim
{
	internal struct DSimColumns
	{
		internal string[] FromFile;
		internal int NumberToRead;

		internal string VehicleNumberString;
		internal string VehicleTypeString;
		internal string TimeStepString;
		internal string FrontXString;
		internal string FrontYString;
		internal string FrontZString;
		internal string RearXString;
		internal string RearYString;
		internal string RearZString;
		internal string FrontXYZString;
		internal string RearXYZString;

		/// <summary>
		/// Each int mirrors a string above; a default struct leaves the strings null and the ints
		/// zero.
		/// </summary>
		internal int VehicleNumber;
		internal int VehicleType;
		internal int TimeStep;
		internal int FrontX;
		internal int FrontY;
		internal int FrontZ;
		internal int RearX;
		internal int RearY;
		internal int RearZ;
		internal int FrontXYZ;
		internal int RearXYZ;
	}

	public enum VehicleCoordinateCombination
	{
		/// <summary>
		/// Zero makes None the default for an unset value.
		/// </summary>
		None = 0,
		Front2d = 1,
		Front3d = 2,
		FrontAndRear2d = 3,
		FrontAndRear3d = 4,
		Rear2d = 5,
		Rear3d = 6
	}
}
