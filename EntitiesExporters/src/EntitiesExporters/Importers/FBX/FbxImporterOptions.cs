using System;
using System.Runtime.CompilerServices;
using EntitiesExporters.Helper;
using Entities;
using Entities.Animation.ClipPlayer;
using Entities.Components.Animation;
using Entities.Helper;
using Entities.Pipeline;
using Entities.Persistence;
using Serilog;

namespace EntitiesExporters.Importers.FBX
{
    /// <summary>
    /// User-facing FBX import settings; the underscore-prefixed fields are internal and not meant
    /// for callers.
    /// </summary>
    public class FbxImporterOptions : ImportOptions
    {
        // FBX Importer Options.

        public bool ConvertSpace            { get; set; } = true;   // Default setting.
        /// <summary>
        /// A negative value means no stack is chosen explicitly.
        /// </summary>
        public int  AnimationStackIndex     { get; set; } = -1;     // Default setting. No specified animation stack.
        public bool UseGeometricTransformation { get; set; } = true; // Default setting.

        // Additional settings for debugging or testing.
        public bool redirectStdHandles = false;         // If enabled, it will redirect stdout and stderr to C#'s Console.

        internal bool  _importEulerRotation = false;
        internal bool  _forceSmoothingGroups = false;   // Force to generate smoothing groups.
        /// <summary>
        /// The buffers below start null and are only meaningful when the curve buffer is in use.
        /// </summary>
        internal bool  _useCurveBuffer = false;
        internal long[] _timeMSBuffer = null;
        internal float[] _valueBuffer = null;
        internal sbyte[] _interpolatedBuffer = null;
    }
}
