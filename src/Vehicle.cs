/*
 * Holds one vehicle's data series: a list of time steps, optional front and rear coordinate lists,
 * and a list of long positions. A caller constructs a vehicle with its first step. It then calls
 * InitializeCoordinates to allocate only the coordinate lists a given combination needs, and
 * appends values through the Add methods, which expect those lists to exist. The lists are indexed
 * by entry, so the filtering and range-removal methods cut each allocated list at the same indices
 * to keep them aligned. The single-read flag passed in decides whether Lines or the coordinate
 * lists are filtered.
 */
using System.Collections.Generic;
using System.Globalization;

namespace ObreRel.DSim {
    public class Vehicle {

        #region Construction

        /// <summary>
        /// Leaves Number at 0 and TypeString null; only the empty Steps and Lines lists are set up.
        /// </summary>
        public Vehicle() {
            InitializeNewInstance();
        }

        /// <summary>
        /// Parses timeStep with the invariant culture, so '.' is the decimal separator whatever the
        /// machine's locale; text that is not a number throws FormatException.
        /// </summary>
        public Vehicle (int number, string type, string timeStep) {
            InitializeNewInstance();
            Number = number;
            TypeString = type;
            Steps.Add(float.Parse (timeStep, CultureInfo.InvariantCulture));
        }

        public Vehicle (int number, string type, float timeStep) {
            InitializeNewInstance();
            Number = number;
            TypeString = type;
            Steps.Add(timeStep);
        }

        /// <summary>
        /// Every constructor calls this first, so Steps and Lines are never null on a new instance;
        /// the coordinate lists stay null until InitializeCoordinates allocates them.
        /// </summary>
        void InitializeNewInstance() {
            Steps = new List<float>();
            Lines = new List<long>();
        }

        #endregion

        #region Instance Methods

        /// <summary>
        /// The 3d cases add the Z list on top of the matching 2d pair, and FrontAndRear3d allocates
        /// all six lists. Each allocator only creates a list that is still null, so a repeat call
        /// keeps existing data and ignores the new capacity. A value that matches no case allocates
        /// nothing.
        /// </summary>
        internal void InitializeCoordinates(int capacity, VehicleCoordinateCombination combination) {
            switch (combination) {
                case VehicleCoordinateCombination.Front2d:
                    AllocateCoordinatesFront2d(capacity);
                    break;

                case VehicleCoordinateCombination.Front3d:
                    AllocateCoordinatesFront2d(capacity);
                    AllocateCoordinatesFrontZ(capacity);
                    break;

                case VehicleCoordinateCombination.FrontAndRear2d:
                    AllocateCoordinatesFront2d(capacity);
                    AllocateCoordinatesRear2d(capacity);
                    break;

                case VehicleCoordinateCombination.FrontAndRear3d:
                    AllocateCoordinatesFront2d(capacity);
                    AllocateCoordinatesFrontZ(capacity);
                    AllocateCoordinatesRear2d(capacity);
                    AllocateCoordinatesRearZ(capacity);
                    break;

                case VehicleCoordinateCombination.Rear2d:
                    AllocateCoordinatesRear2d(capacity);
                    break;

                case VehicleCoordinateCombination.Rear3d:
                    AllocateCoordinatesRear2d(capacity);
                    AllocateCoordinatesRearZ(capacity);
                    break;
            }
        }

        /// <summary>
        /// capacity only reserves room; the new lists start empty.
        /// </summary>
        void AllocateCoordinatesFront2d(int capacity) {
            if (Fx == null) Fx = new List<float>(capacity);
            if (Fy == null) Fy = new List<float>(capacity);
        }

        void AllocateCoordinatesFrontZ(int capacity) {
            if (Fz == null) Fz = new List<float>(capacity);
        }

        void AllocateCoordinatesRear2d(int capacity) {
            if (Rx == null) Rx = new List<float>(capacity);
            if (Ry == null) Ry = new List<float>(capacity);
        }

        void AllocateCoordinatesRearZ(int capacity) {
            if (Rz == null) Rz = new List<float>(capacity);
        }

        #endregion

        #region Collection Methods

        /// <summary>
        /// The Add methods assume InitializeCoordinates allocated the lists they touch. For
        /// example, AddFrontCoordinate3d needs Front3d or FrontAndRear3d; otherwise Fz is null and
        /// the call throws NullReferenceException after Fx and Fy were already appended.
        /// </summary>
        internal void AddFrontCoordinate2d(float x, float y) {
            Fx.Add(x);
            Fy.Add(y);
        }

        /// <summary>
        /// Parses with the invariant culture, like the string constructor. If y fails to parse, x
        /// has already been added, leaving Fx one entry longer than Fy.
        /// </summary>
        internal void AddFrontCoordinate2d(string x, string y) {
            Fx.Add(float.Parse(x, CultureInfo.InvariantCulture));
            Fy.Add(float.Parse(y, CultureInfo.InvariantCulture));
        }

        internal void AddFrontCoordinate3d(float x, float y, float z) {
            Fx.Add(x);
            Fy.Add(y);
            Fz.Add(z);
        }

        internal void AddFrontCoordinate3d(string x, string y, string z) {
            Fx.Add(float.Parse(x, CultureInfo.InvariantCulture));
            Fy.Add(float.Parse(y, CultureInfo.InvariantCulture));
            Fz.Add(float.Parse(z, CultureInfo.InvariantCulture));
        }

        internal void AddRearCoordinate2d(float x, float y) {
            Rx.Add(x);
            Ry.Add(y);
        }

        internal void AddRearCoordinate2d(string x, string y) {
            Rx.Add(float.Parse(x, CultureInfo.InvariantCulture));
            Ry.Add(float.Parse(y, CultureInfo.InvariantCulture));
        }

        internal void AddRearCoordinate3d(float x, float y, float z) {
            Rx.Add(x);
            Ry.Add(y);
            Rz.Add(z);
        }

        internal void AddRearCoordinate3d(string x, string y, string z) {
            Rx.Add(float.Parse(x, CultureInfo.InvariantCulture));
            Ry.Add(float.Parse(y, CultureInfo.InvariantCulture));
            Rz.Add(float.Parse(z, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Removes all list entries where their <see cref="Vehicle"/> object's corresponding list
        /// index doesn't exist inside <paramref name="stepList"/>.
        /// </summary>
        /// <param name="stepList">An <see cref="ICollection{T}"/> of list indices which should be
        /// kept.</param>
        /// <param name="readModeSingle">Whether <see cref="Import.UseSingleRead"/> is
        /// active.</param>
        internal void RemoveByStepInterval(ICollection<int> stepList, bool readModeSingle) {
            // Keeps entries in their original order, not the order of stepList; indices past the
            // end are ignored, and a duplicate in stepList still keeps the entry only once. For
            // example, Steps [0.1, 0.2, 0.3, 0.4] with stepList {2, 0} becomes [0.1, 0.3]. Steps
            // is filtered in both read modes.
            var temporaryStepList = new List<float>(stepList.Count);
            for (int entry = 0; entry < Steps.Count; entry++) {
                if (stepList.Contains(entry)) temporaryStepList.Add(Steps[entry]);
            }
            Steps.Clear();
            Steps.AddRange(temporaryStepList);
            temporaryStepList.Clear();
            temporaryStepList = null;

            // delete based on last-written-lines-position if the single read is off
            if (readModeSingle == false) {
                // In this mode only Lines is filtered alongside Steps and the coordinate lists
                // keep all their entries; Lines must not be null here, and ClearLines sets it to
                // null.
                var temporaryPositionList = new List<long>(stepList.Count);
                for (int entry = 0; entry < Lines.Count; entry++) {
                    if (stepList.Contains(entry)) temporaryPositionList.Add(Lines[entry]);
                }
                Lines.Clear();
                Lines.AddRange(temporaryPositionList);
                temporaryPositionList.Clear();
                temporaryPositionList = null;
            // ...else if the single read is on, filter the coordinates in all allocated lists
            } else {
                // Each coordinate list is filtered by its own indices and unallocated lists are
                // skipped; Lines is left unfiltered in this mode.
                if (Fx != null) {
                    var temporaryRegularList = new List<float>(stepList.Count);
                    for (int entry = 0; entry < Fx.Count; entry++) {
                        if (stepList.Contains(entry)) temporaryRegularList.Add(Fx[entry]);
                    }
                    Fx.Clear();
                    Fx.AddRange(temporaryRegularList);
                    temporaryRegularList.Clear();
                    temporaryRegularList = null;
                }
                if (Fy != null) {
                    var temporaryRegularList = new List<float>(stepList.Count);
                    for (int entry = 0; entry < Fy.Count; entry++) {
                        if (stepList.Contains(entry)) temporaryRegularList.Add(Fy[entry]);
                    }
                    Fy.Clear();
                    Fy.AddRange(temporaryRegularList);
                    temporaryRegularList.Clear();
                    temporaryRegularList = null;
                }
                if (Fz != null) {
                    var temporaryRegularList = new List<float>(stepList.Count);
                    for (int entry = 0; entry < Fz.Count; entry++) {
                        if (stepList.Contains(entry)) temporaryRegularList.Add(Fz[entry]);
                    }
                    Fz.Clear();
                    Fz.AddRange(temporaryRegularList);
                    temporaryRegularList.Clear();
                    temporaryRegularList = null;
                }
                if (Rx != null) {
                    var temporaryRegularList = new List<float>(stepList.Count);
                    for (int entry = 0; entry < Rx.Count; entry++) {
                        if (stepList.Contains(entry)) temporaryRegularList.Add(Rx[entry]);
                    }
                    Rx.Clear();
                    Rx.AddRange(temporaryRegularList);
                    temporaryRegularList.Clear();
                    temporaryRegularList = null;
                }
                if (Ry != null) {
                    var temporaryRegularList = new List<float>(stepList.Count);
                    for (int entry = 0; entry < Ry.Count; entry++) {
                        if (stepList.Contains(entry)) temporaryRegularList.Add(Ry[entry]);
                    }
                    Ry.Clear();
                    Ry.AddRange(temporaryRegularList);
                    temporaryRegularList.Clear();
                    temporaryRegularList = null;
                }
                if (Rz != null) {
                    var temporaryRegularList = new List<float>(stepList.Count);
                    for (int entry = 0; entry < Rz.Count; entry++) {
                        if (stepList.Contains(entry)) temporaryRegularList.Add(Rz[entry]);
                    }
                    Rz.Clear();
                    Rz.AddRange(temporaryRegularList);
                    temporaryRegularList.Clear();
                    temporaryRegularList = null;
                }
            }
        }

        /// <summary>
        /// Cuts the same index range from every non-null list so they stay aligned; with ten
        /// entries, RemoveRange(2, 3, ...) removes entries 2, 3 and 4 and leaves seven. An index or
        /// count outside a list's bounds throws ArgumentException from that list, after the lists
        /// before it were already cut.
        /// </summary>
        internal void RemoveRange(int index, int count, bool readModeSingle) {
            if (Steps != null) Steps.RemoveRange(index, count);
            if (Fx != null) Fx.RemoveRange(index, count);
            if (Fy != null) Fy.RemoveRange(index, count);
            if (Fz != null) Fz.RemoveRange(index, count);
            if (Rx != null) Rx.RemoveRange(index, count);
            if (Ry != null) Ry.RemoveRange(index, count);
            if (Rz != null) Rz.RemoveRange(index, count);
            // Lines is only cut when the single read is off, matching the filtering rule in
            // RemoveByStepInterval.
            if (readModeSingle == false && Lines != null) Lines.RemoveRange(index, count);
        }

        /// <summary>
        /// Releases spare capacity, such as room reserved by InitializeCoordinates that went
        /// unused; Steps and Lines are not trimmed.
        /// </summary>
        internal void TrimCoordinateLists() {
            if (Fx != null) Fx.TrimExcess();
            if (Fy != null) Fy.TrimExcess();
            if (Fz != null) Fz.TrimExcess();
            if (Rx != null) Rx.TrimExcess();
            if (Ry != null) Ry.TrimExcess();
            if (Rz != null) Rz.TrimExcess();
        }

        /// <summary>
        /// Sets every list to null, so afterwards the Add methods and RemoveByStepInterval throw.
        /// InitializeCoordinates recreates only the coordinate lists, not Steps or Lines.
        /// </summary>
        internal void ClearAll() {
            ClearLines();
            if (Steps != null) { Steps.Clear(); Steps = null; }
            if (Fx != null) { Fx.Clear(); Fx = null; }
            if (Fy != null) { Fy.Clear(); Fy = null; }
            if (Fz != null) { Fz.Clear(); Fz = null; }
            if (Rx != null) { Rx.Clear(); Rx = null; }
            if (Ry != null) { Ry.Clear(); Ry = null; }
            if (Rz != null) { Rz.Clear(); Rz = null; }
        }

        internal void ClearLines() {
            if (Lines != null) { Lines.Clear(); Lines = null; }
        }

        #endregion

        #region Fields

        public int Number;
        public string TypeString;
        /// <summary>
        /// Filtered by RemoveByStepInterval and cut by RemoveRange only when the single read is
        /// off.
        /// </summary>
        public List<long> Lines;
        /// <summary>
        /// Starts with the constructor's time step and is filtered in both read modes.
        /// </summary>
        public List<float> Steps;
        /// <summary>
        /// Fx and Fy receive the x and y of each front coordinate and Fz its z; Rx, Ry and Rz do
        /// the same for rear coordinates. Each stays null until InitializeCoordinates allocates it.
        /// </summary>
        public List<float> Fx;
        public List<float> Fy;
        public List<float> Fz;
        public List<float> Rx;
        public List<float> Ry;
        public List<float> Rz;

        #endregion
    }
}
