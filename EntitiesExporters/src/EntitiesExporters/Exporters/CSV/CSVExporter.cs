/*
 * Builds a CSV table of per-joint motion. Each AddKeys call records one row: a timestamp, then
 * child positions and rotations for every entity whose name is a key of _includeNames, with zero
 * placeholders for derived columns. Clone writes the header line into _buffer from the same name
 * table and option flags, so both must see the same _csvOptions and _transforms order for the
 * columns to line up. BufferAllValues then fills the placeholders with finite differences averaged
 * over a window of rows (velocity from position, acceleration from velocity, and likewise for
 * angles) and appends one text line per recorded row. InitCSV has to run first, since the other
 * methods read its flags.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Xml.Linq;
using Entities;
using Entities.Components;
using Entities.Persistence;
using Serilog;
using ValueType = EntitiesExporters.Exporters.CSV.ValueType;

namespace EntitiesExporters.Exporters.CSV
{
    /// <summary>
    /// Tags every cell of a recorded row so BufferAllValues can pick which cells to compute and
    /// which to leave out of the output. HardCode marks first-frame acceleration placeholders that
    /// the compute passes never touch, so they stay 0.
    /// </summary>
    public enum ValueType
    {
        TimeStamp,
        Position,
        Velocity,
        Acceleration,
        Rotation,
        AngularVelocity,
        AngularAcceleration,
        HardCode
    }

    public class CSVExporter
    {
        /// <summary>
        /// Column switches set by InitCSV and read by AddKeys, Clone and BufferAllValues; they must
        /// stay the same across those calls for the header and every row to have the same columns.
        /// </summary>
        private CSVOptions _csvOptions;
        /// <summary>
        /// Entities read in array order by both AddKeys and Clone; that shared order is what lines
        /// each header label up with its value.
        /// </summary>
        private readonly TransformComponent[] _transforms;

        /// <summary>
        /// Maps an entity name to its CSV labels. Index 0 is the bone name used in position,
        /// velocity and acceleration headers, index 1 is the joint name used in rotation headers,
        /// and indexes 2 to 4 are the X, Y and Z rotation axis names. Entities whose name is not a
        /// key are skipped everywhere. For example, LeftArm yields LeftUpperArm_position_x and
        /// LeftShoulder_flexion.
        /// </summary>
        readonly Dictionary<string, string[]> _includeNames = new Dictionary<string, string[]>() {
            {"Hips", new []{"Pelvis", "Pelvis", "extension", "lateral_flexion_rotation", "axial_rotation"}},
            {"LeftThigh", new []{"LeftUpperLeg", "LeftHip", "flexion", "adduction", "external_rotation"}},
            {"LeftShin", new []{"LeftLowerLeg", "LeftKnee", "flexion", "adduction", "external_rotation"}},
            {"LeftFoot", new []{"LeftFoot", "LeftAnkle", "dorsiflexion", "inversion", "internal_rotation"}},
            {"RightThigh", new []{"RightUpperLeg", "RightHip", "flexion", "adduction", "external_rotation"}},
            {"RightShin", new []{"RightLowerLeg", "RightKnee", "flexion", "adduction", "external_rotation"}},
            {"RightFoot", new []{"RightFoot", "RightAnkle", "dorsiflexion", "inversion", "internal_rotation"}},
            {"Spine4", new []{"Chest", "Thorax", "extension", "lateral_flexion_rotation", "axial_rotation"}},
            {"LeftShoulder", new []{"LeftShoulder", "LeftScapula", "protraction", "medial_rotation", "posterior_tilt"}},
            {"LeftArm", new []{"LeftUpperArm", "LeftShoulder", "flexion", "abduction", "external_rotation"}},
            {"LeftForeArm", new []{"LeftForeArm", "LeftElbow", "flexion", "abduction", "pronation"}},
            {"LeftHand", new []{"LeftHand", "LeftWrist", "flexion", "abduction", "pronation"}},
            {"RightShoulder", new []{"RightShoulder", "RightScapula", "protraction", "medial_rotation", "posterior_tilt"}},
            {"RightArm", new []{"RightUpperArm", "RightShoulder", "flexion", "abduction", "external_rotation"}},
            {"RightForeArm", new []{"RightForeArm", "RightElbow", "flexion", "abduction", "pronation"}},
            {"RightHand", new []{"RightHand", "RightWrist", "flexion", "abduction", "pronation"}},
            {"Head", new []{"Head", "Neck", "flexion", "left-ward_tilt", "right-ward_rotation" }},
        };
        
        /// <summary>
        /// Receives the header written by Clone and the data lines appended by BufferAllValues,
        /// each line ending in a newline.
        /// </summary>
        readonly StringBuilder _buffer = new StringBuilder();
        /// <summary>
        /// Previous unwrapped rotation of the right arm, which SanitizeAxis compares against so
        /// successive frames stay within 180 of each other; it is seeded with the raw rotation on
        /// the first frame.
        /// </summary>
        private Vector3 _lastRightArmValues = Vector3.Zero;
        private Vector3 _lastLeftArmValues = Vector3.Zero;
        /// <summary>
        /// Number of row intervals averaged per derived value. At 1 the window reduces to a single
        /// backward difference between row i-1 and row i; see GetTopAndBottomLine.
        /// </summary>
        private readonly int _movingFrameIntegral = 1;

        /// <summary>
        /// Holds one list per AddKeys call. As long as options and entities don't change, cell k of
        /// every row holds the same quantity of the same joint, which the fixed k - 3 offsets in
        /// the calculations rely on.
        /// </summary>
        private readonly List<List<ValueVariables>> _twoDimValues = new List<List<ValueVariables>>();
        
        /// <summary>
        /// Subtracted from each timestamp. Any key at or before this time counts as the first
        /// frame, so it gets raw arm angles and HardCode acceleration placeholders.
        /// </summary>
        private readonly float _firstFrameTime = 0f;

        /// <summary>
        /// Must be called before AddKeys, Clone or BufferAllValues, since each of them reads the
        /// stored flags.
        /// </summary>
        public void InitCSV(CSVOptions csvOptions)
        {
            _csvOptions = csvOptions;
        }

        [Obsolete("This method needs to be updated to not use the AnimationDeepComponent. Currently the method does nothing.")]
        public void ExportRootNewton(World world, string fullExportName)
        {
        }

        /// <summary>
        /// Records one row for the frame at time. For each valid entity it appends, in this order:
        /// position XYZ (if position, velocity or acceleration is on), velocity placeholders (if
        /// velocity or acceleration is on), acceleration placeholders (if acceleration is on),
        /// rotation XYZ always, then angular velocity and angular acceleration placeholders under
        /// the matching flags. Each derived quantity therefore sits three cells after its source.
        /// Position is stored even when only velocity or acceleration is wanted; the output later
        /// hides it.
        /// </summary>
        public void AddKeys(float time)
        {
            List<ValueVariables> subBuffer = new List<ValueVariables>();
            // Cell 0 of every row is the timestamp, which the difference code reads as
            // arrays[j][0].
            subBuffer.Add(new ValueVariables(ValueType.TimeStamp, time - _firstFrameTime, Vector3.Zero));

            // Entities not in _includeNames produce no cells, just as Clone writes no labels for
            // them.
            foreach (var transform in _transforms)
            {
                if (!ValidName(transform.entity.name)) continue;
                #region Position + Velocity + Acceleration 

                if (_csvOptions.usePosition || _csvOptions.useVelocity || _csvOptions.useAcceleration)
                {
                    // Position is taken from the entity's first child, not from the transform
                    // itself.
                    var newTransform =  transform.GetChild(0);
                    subBuffer.Add(new ValueVariables(ValueType.Position, newTransform.position.X, Vector3.Zero));
                    subBuffer.Add(new ValueVariables(ValueType.Position, newTransform.position.Y, Vector3.Zero));
                    subBuffer.Add(new ValueVariables(ValueType.Position, newTransform.position.Z, Vector3.Zero));

                    if (_csvOptions.useVelocity || _csvOptions.useAcceleration)
                    {
                        // Zero placeholders, overwritten in BufferAllValues from the position
                        // cells three columns to the left.
                        subBuffer.Add(new ValueVariables(ValueType.Velocity, 0.0f, Vector3.Zero));
                        subBuffer.Add(new ValueVariables(ValueType.Velocity, 0.0f, Vector3.Zero));
                        subBuffer.Add(new ValueVariables(ValueType.Velocity, 0.0f, Vector3.Zero));
                
                        if (_csvOptions.useAcceleration)
                        {
                            // On the first frame there is no earlier velocity, so HardCode cells
                            // are stored instead; BufferAllValues recomputes only
                            // Acceleration-tagged cells, so these stay 0.
                            if (time > _firstFrameTime)
                            {
                                subBuffer.Add(new ValueVariables(ValueType.Acceleration, 0.0f, Vector3.Zero));
                                subBuffer.Add(new ValueVariables(ValueType.Acceleration, 0.0f, Vector3.Zero));
                                subBuffer.Add(new ValueVariables(ValueType.Acceleration, 0.0f, Vector3.Zero));
                            }
                            else
                            {
                                subBuffer.Add(new ValueVariables(ValueType.HardCode, 0.0f, Vector3.Zero));
                                subBuffer.Add(new ValueVariables(ValueType.HardCode, 0.0f, Vector3.Zero));
                                subBuffer.Add(new ValueVariables(ValueType.HardCode, 0.0f, Vector3.Zero));
                            }
                        }
                    }
                }

                #endregion

                // Angles are treated as degrees by SanitizeAxis, which uses 180 and 360 as its
                // thresholds.
                Vector3 newRotation = transform.entity.GetComponent<CrossCoordinateSystemComponent>().GetRotation();

                // Only the two arm joints are unwrapped against their previous frame. From the
                // second frame on, each axis is shifted by whole turns to land within 180 of the
                // last stored value, so a jump from 179 to -179 is written as 181.
                if (time > _firstFrameTime && (transform.entity.name.Equals("LeftArm") || transform.entity.name.Equals("RightArm")))
                {
                    Vector3 lastRotation = new Vector3();
                    if (transform.entity.name.Equals("LeftArm"))
                    {
                        lastRotation = _lastLeftArmValues;
                    }
                    else
                    {
                        lastRotation = _lastRightArmValues;
                    }

                    float newXRotation = SanitizeAxis(lastRotation.X, newRotation.X);
                    subBuffer.Add(new ValueVariables(ValueType.Rotation, newXRotation, Vector3.Zero));
                    float newYRotation = SanitizeAxis(lastRotation.Y, newRotation.Y);
                    subBuffer.Add(new ValueVariables(ValueType.Rotation, newYRotation, Vector3.Zero));
                    float newZRotation = SanitizeAxis(lastRotation.Z, newRotation.Z);
                    subBuffer.Add(new ValueVariables(ValueType.Rotation, newZRotation, Vector3.Zero));
                    
                    // The unwrapped values become the reference for the next frame, so a written
                    // arm angle can keep growing past 180 over many frames instead of snapping
                    // back.
                    if (transform.entity.name.Equals("LeftArm"))
                    {
                        _lastLeftArmValues = new Vector3(newXRotation, newYRotation, newZRotation);
                    }
                    else
                    {
                        _lastRightArmValues = new Vector3(newXRotation, newYRotation, newZRotation);
                    }
                }
                else
                {                    
                    subBuffer.Add(new ValueVariables(ValueType.Rotation, newRotation.X, Vector3.Zero));
                    subBuffer.Add(new ValueVariables(ValueType.Rotation, newRotation.Y, Vector3.Zero));
                    subBuffer.Add(new ValueVariables(ValueType.Rotation, newRotation.Z, Vector3.Zero));
                    // On the first frame the arms' raw angles seed the reference for the
                    // unwrapping above; other joints keep no history.
                    if (transform.entity.name.Equals("LeftArm"))
                    {
                        _lastLeftArmValues = newRotation;
                    }
                    else if (transform.entity.name.Equals("RightArm"))
                    {
                        _lastRightArmValues = newRotation;
                    }
                }
                
                
                #region Angular velocity + angular acceleration
                
                // Angular velocity placeholders sit three cells after the rotation cells, and
                // angular acceleration placeholders three cells after those.
                if (_csvOptions.useAngularVelocity || _csvOptions.useAngularAcceleration)
                {
                    subBuffer.Add(new ValueVariables(ValueType.AngularVelocity, 0.0f, Vector3.Zero));
                    subBuffer.Add(new ValueVariables(ValueType.AngularVelocity, 0.0f, Vector3.Zero));
                    subBuffer.Add(new ValueVariables(ValueType.AngularVelocity, 0.0f, Vector3.Zero));
                    
                    if (_csvOptions.useAngularAcceleration)
                    {
                        if (time > _firstFrameTime)
                        {
                            subBuffer.Add(new ValueVariables(ValueType.AngularAcceleration, 0.0f, Vector3.Zero));
                            subBuffer.Add(new ValueVariables(ValueType.AngularAcceleration, 0.0f, Vector3.Zero));
                            subBuffer.Add(new ValueVariables(ValueType.AngularAcceleration, 0.0f, Vector3.Zero));
                        }
                        else
                        {
                            subBuffer.Add(new ValueVariables(ValueType.HardCode, 0.0f, Vector3.Zero));
                            subBuffer.Add(new ValueVariables(ValueType.HardCode, 0.0f, Vector3.Zero));
                            subBuffer.Add(new ValueVariables(ValueType.HardCode, 0.0f, Vector3.Zero));
                        }
                    }
                }
                #endregion
            }   
            
            // The row stays unformatted; text is produced only in BufferAllValues, because derived
            // values read other rows.
            _twoDimValues.Add(subBuffer);
        }
        
        /// <summary>
        /// Writes the CSV header line: Timestamp, then for each valid entity the labels of the
        /// enabled columns, in the same order AddKeys fills the row and matching what
        /// BufferAllValues keeps. Rotation labels are always written as joint name plus axis name,
        /// for example RightElbow_flexion; angular columns add _velocity or _acceleration. Position
        /// labels appear only with usePosition, even though AddKeys also stores positions for
        /// velocity.
        /// </summary>
        public void Clone()
        {
            // Name Headline
            _buffer.Append("Timestamp,");
            foreach (var transform in _transforms)
            {
                // Check the Names of the Joint and if valid write the needed names
                if (!ValidName(transform.entity.name)) continue;

                // These indexers cannot throw KeyNotFoundException here, because ValidName has
                // just confirmed the key.
                string bone = _includeNames[transform.entity.name][0];
                string joint = _includeNames[transform.entity.name][1];
                        
                #region Position + Velocity + Acceleration Headline
                // Position
                if (_csvOptions.usePosition)
                {
                    _buffer.Append(bone).Append("_position").Append("_x,");
                    _buffer.Append(bone).Append("_position").Append("_y,");
                    _buffer.Append(bone).Append("_position").Append("_z,");
                }

                // Velocity
                if (_csvOptions.useVelocity)
                {
                    _buffer.Append(bone).Append("_velocity").Append("_x,");
                    _buffer.Append(bone).Append("_velocity").Append("_y,");
                    _buffer.Append(bone).Append("_velocity").Append("_z,");
                }

                // Acceleration
                if (_csvOptions.useAcceleration)
                {
                    _buffer.Append(bone).Append("_acceleration").Append("_x,");
                    _buffer.Append(bone).Append("_acceleration").Append("_y,");
                    _buffer.Append(bone).Append("_acceleration").Append("_z,");
                }
                #endregion

                #region Rotation + AngularVelocity + AngularAcceleration Headline
                // Rotation
                _buffer.Append(joint).Append("_")
                    .Append(_includeNames[transform.entity.name][2])
                    .Append(",");
                _buffer.Append(joint).Append("_")
                    .Append(_includeNames[transform.entity.name][3])
                    .Append(",");
                _buffer.Append(joint).Append("_")
                    .Append(_includeNames[transform.entity.name][4])
                    .Append(",");

                // Angular velocity
                if (_csvOptions.useAngularVelocity)
                {
                    _buffer.Append(joint).Append("_")
                        .Append(_includeNames[transform.entity.name][2])
                        .Append("_velocity,");
                    _buffer.Append(joint).Append("_")
                        .Append(_includeNames[transform.entity.name][3])
                        .Append("_velocity,");
                    _buffer.Append(joint).Append("_")
                        .Append(_includeNames[transform.entity.name][4])
                        .Append("_velocity,");
                }

                // Angular acceleration
                if (_csvOptions.useAngularAcceleration)
                {
                    _buffer.Append(joint).Append("_")
                        .Append(_includeNames[transform.entity.name][2])
                        .Append("_acceleration,");
                    _buffer.Append(joint).Append("_")
                        .Append(_includeNames[transform.entity.name][3])
                        .Append("_acceleration,");
                    _buffer.Append(joint).Append("_")
                        .Append(_includeNames[transform.entity.name][4])
                        .Append("_acceleration,");
                }
                #endregion
            }
            
            // Remove the last comma and add a new line
            _buffer.Length--; 
            // Ends the header line. With no valid entity, the removal above drops the comma after
            // Timestamp and leaves a one-column header.
            _buffer.Append("\n");
        }
        
        /// <summary>
        /// Turns the recorded rows into CSV text. It copies the rows into a jagged array, replaces
        /// the placeholders in dependency order, then writes each row with hidden columns skipped.
        /// Velocity is computed over the whole table before acceleration, because acceleration
        /// differences the computed velocity cells three positions to its left; angular velocity
        /// likewise comes before angular acceleration. Reversing either pair would difference the
        /// zero placeholders and output zeros.
        /// </summary>
        private void BufferAllValues()
        {
            ValueVariables[][] twoDimensionalArray = _twoDimValues.Select(a => a.ToArray()).ToArray();

            if (UsesCSVExtentions())
            {
                // oddInt is 1 for an odd window size. It moves the window start back one row so
                // the window still spans _movingFrameIntegral intervals; with the size of 1 it is
                // 1.
                int oddInt;
                if (_movingFrameIntegral % 2 == 1)
                {
                    oddInt = 1;
                }
                else
                {
                    oddInt = 0;
                }
                

                if (_csvOptions.useVelocity || _csvOptions.useAcceleration)
                {
                    for (int i = 0; i < twoDimensionalArray.Length; i++)
                    {
                        for (int k = 0; k < twoDimensionalArray[i].Length; k++)
                        {
                            if (twoDimensionalArray[i][k].type.Equals(ValueType.Velocity))
                            {
                                twoDimensionalArray[i][k] = new ValueVariables(ValueType.Velocity, CalculateKineticValue(twoDimensionalArray, i, k, oddInt), Vector3.Zero);
                            }
                        }
                    }
                    
                    if (_csvOptions.useAcceleration)
                    {
                        for (int i = 0; i < twoDimensionalArray.Length; i++)
                        {
                            for (int k = 0; k < twoDimensionalArray[i].Length; k++)
                            {
                                if (twoDimensionalArray[i][k].type.Equals(ValueType.Acceleration))
                                {
                                    twoDimensionalArray[i][k] = new ValueVariables(ValueType.Acceleration, CalculateKineticValue(twoDimensionalArray, i, k, oddInt), Vector3.Zero);
                                }
                            }
                        }
                    }
                }
                
                if (_csvOptions.useAngularVelocity || _csvOptions.useAngularAcceleration)
                {
                    for (int i = 0; i < twoDimensionalArray.Length; i++)
                    {
                        for (int k = 0; k < twoDimensionalArray[i].Length; k++)
                        {
                            if (twoDimensionalArray[i][k].type.Equals(ValueType.AngularVelocity))
                            {
                                twoDimensionalArray[i][k] = new ValueVariables(ValueType.AngularVelocity, CalculateAngularVelocity(twoDimensionalArray, i, k, oddInt), Vector3.Zero);
                            }
                        }
                    }
                    
                    if (_csvOptions.useAngularAcceleration)
                    {
                        for (int i = 0; i < twoDimensionalArray.Length; i++)
                        {
                            for (int k = 0; k < twoDimensionalArray[i].Length; k++)
                            {
                                if (twoDimensionalArray[i][k].type.Equals(ValueType.AngularAcceleration))
                                {
                                    // Angular acceleration differences the angular velocities
                                    // directly, without the angle unwrapping used for rotations.
                                    twoDimensionalArray[i][k] = new ValueVariables(ValueType.AngularAcceleration, CalculateKineticValue(twoDimensionalArray, i, k, oddInt), Vector3.Zero);
                                }
                            }
                        }
                    }
                }
            }
            
            foreach (var array in twoDimensionalArray)
            {
                bool firstRun = true;
                foreach (var valueVariables in array)
                {
                    // Position, velocity and angular velocity cells can exist only as inputs to
                    // other columns, so each is dropped unless its own flag is set. Acceleration
                    // cells are added only when enabled and need no check. This keeps each line
                    // aligned with the header from Clone.
                    if ((!_csvOptions.usePosition && valueVariables.type.Equals(ValueType.Position) 
                        || (!_csvOptions.useVelocity && valueVariables.type.Equals(ValueType.Velocity))                    
                        || (!_csvOptions.useAngularVelocity && valueVariables.type.Equals(ValueType.AngularVelocity))))
                    {
                        continue;
                    }
                    
                    // The first kept cell is always the timestamp, because TimeStamp cells are
                    // never filtered. It is written as a whole number via Math.Round, which rounds
                    // halves to even (2.5 becomes 2).
                    if (firstRun)
                    {
                        _buffer.Append((int)Math.Round(valueVariables.value)).Append(",");
                        firstRun = false;
                    }
                    else
                    {
                        // A rate is NaN when both its value and time differences are zero; NaN is
                        // written as 0 here. Invariant culture keeps the decimal separator a dot,
                        // so no value contains the comma delimiter.
                        _buffer.Append((float.IsNaN(valueVariables.value) ? 0.0f : valueVariables.value).ToString(CultureInfo.InvariantCulture)).Append(",");
                    }
                }
                _buffer.Length--; 
                _buffer.Append("\n");
            }     
        }
        
        /// <summary>
        /// Averages the rate of change of the cell three columns to the left (position for
        /// velocity, velocity for acceleration, angular velocity for angular acceleration) over the
        /// rows in [topLine, bottomLine). With a window of 1 at row i this is the single difference
        /// between rows i-1 and i; at row 0 the window is empty and the result is 0.
        /// </summary>
        private float CalculateKineticValue(ValueVariables[][] arrays, int i, int k, int oddInt)
        {
            GetTopAndBottomLine(arrays, i, oddInt, out var topLine, out var bottomLine);
            
            float velocitySum = 0.0f;
            for (int j = topLine; j < bottomLine; j++)
            {
                velocitySum += CalculateKineticValueOverTime(arrays[j][k - 3].value, arrays[j + 1][k - 3].value,
                    arrays[j][0].value, arrays[j + 1][0].value);
            }
            // An empty window would otherwise divide 0 by 0 below.
            if (bottomLine == topLine)
            {
                return 0.0f;
            }
            
            velocitySum /= (bottomLine - topLine);
            
            return velocitySum;
        }
        
        /// <summary>
        /// Works like CalculateKineticValue, but the later angle is first unwrapped against the
        /// earlier one, so crossing the ±180 boundary counts as the short way round. For example,
        /// rotations 170 then -170, 20 time units apart, become 170 to 190, giving (190 - 170) /
        /// (20 / 1000) = 1000 instead of -17000.
        /// </summary>
        private float CalculateAngularVelocity(ValueVariables[][] arrays, int i, int k, int oddInt)
        {
            GetTopAndBottomLine(arrays, i, oddInt, out var topLine, out var bottomLine);
            
            float angularVelocitySum = 0.0f;
            for (int j = topLine; j < bottomLine; j++)
            {
                angularVelocitySum += CalculateKineticValueOverTime(arrays[j][k - 3].value, SanitizeAxis(arrays[j][k - 3].value, arrays[j + 1][k - 3].value),
                    arrays[j][0].value, arrays[j + 1][0].value);
            }
            if (bottomLine == topLine)
            {
                return 0.0f;
            }
            
            angularVelocitySum /= (bottomLine - topLine);

            return angularVelocitySum;
        }

        /// <summary>
        /// Computes the row range differenced for row i; before clamping, bottomLine - topLine
        /// equals _movingFrameIntegral. For size n the window runs from i - n/2 - oddInt up to i +
        /// n/2, so n = 1 gives rows i-1 to i and n = 2 gives rows i-1 to i+1.
        /// </summary>
        private void GetTopAndBottomLine(ValueVariables[][] arrays, int i, int oddInt, out int topLine, out int bottomLine)
        {
            // topLine is inclusive and bottomLine is exclusive 
            topLine = i - _movingFrameIntegral / 2 - oddInt;
            bottomLine = i + _movingFrameIntegral / 2;
            
            // Avoid negative indexes and duplicates between frames
            while(topLine < 0 || (topLine + 1 < arrays.Length && arrays[topLine][0].Equals(arrays[topLine + 1][0]))) 
            {
                // Moves the start past negative indexes and past rows whose first cell Equals the
                // next row's first cell, so such row pairs are not differenced against each other.
                // At row 0 with size 1, topLine goes from -1 to 0 and meets bottomLine.
                topLine++;
            }
            // Avoid outOfBound
            while(bottomLine > arrays.Length - 1) 
            {
                // Clamps the end to the last row so the j + 1 reads in the callers stay inside the
                // table; with a size of 1 bottomLine equals i and is never clamped.
                bottomLine--;
            }
        }
        
        /// <summary>
        /// Computes the rate between two samples, dividing the time difference by 1000 so that
        /// millisecond timestamps give a per-second rate. For example, 1.0 to 1.5 between times 100
        /// and 150 gives 0.5 / 0.05 = 10. Equal times divide by zero and yield infinity or NaN.
        /// </summary>
        private float CalculateKineticValueOverTime(float startP, float endP, float startT, float endT)
        {
            return (endP - startP) / ((endT - startT) / 1000.0f);
        }
        
        /// <summary>
        /// This function check wether the ranges of a rotation are overlaping, and resets respectively 
        /// </summary>
        /// <param name="previous">Last angle of the Joint</param>
        /// <param name="value">most current angle of the Joint</param>
        private static float SanitizeAxis(float previous, float value)
        {
            
            
            // Shifts value by whole 360 turns until it lies within 180 of previous, and keeps it
            // unchanged if it already does. For example, previous 350 and value 5 give 365, and
            // previous -170 and value 175 give -185. A difference of exactly 180 is left as is.
            if(Math.Abs(previous - value) < 180.0f)
            {
                return value;
            }
            else if(previous > value)
            {
                float newAxis = value;
                while (Math.Abs(newAxis - previous) > 180.0f)
                {
                    newAxis += 360.0f;
                }
                
                return newAxis;
            }
            else
            {
                float newAxis = value;
                while (Math.Abs(newAxis - previous) > 180.0f)
                {
                    newAxis -= 360.0f;
                }
                
                return newAxis;
            }
        }
        
        /// <summary>
        /// Case-sensitive ordinal match against the keys, giving the same result as ContainsKey.
        /// </summary>
        private bool ValidName(string name) => _includeNames.Any(x => x.Key.Equals(name));
        
        /// <summary>
        /// True when any positional or derived column is on. With all five flags off,
        /// BufferAllValues skips the calculation passes, and rows hold only timestamps and
        /// rotations.
        /// </summary>
        private bool UsesCSVExtentions() => _csvOptions.usePosition || _csvOptions.useVelocity || _csvOptions.useAcceleration ||_csvOptions.useAngularVelocity || _csvOptions.useAngularAcceleration ;
    }
}
