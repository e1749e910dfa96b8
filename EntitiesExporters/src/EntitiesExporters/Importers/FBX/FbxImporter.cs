/*
 * Reads an FBX scene, from a file path or from bytes in a MemoryStream, and builds a new World of
 * entities from it through native wrapper calls. The loader returns a native scene handle.
 * ImportFbxSceneToNewWorld validates that handle, passes it to PopulateWorldWithFbxScene inside an
 * FbxImporterInternalOptions object, and destroys it in a finally block. Population runs in a
 * fixed order: units and axes, then the node hierarchy, which fills the node-id-to-entity map that
 * every later stage reads. After that come skeleton tags, meshes (with normals, skin, UVs,
 * blendshapes and materials), animation curves and the first-frame pose. Every stage shares the
 * options object for the scene pointer, unit scale, world, root entity and animatable component,
 * and stages poll the cancellation token inside their loops.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Entities;
using Entities.Abstractions.Helper;
using Entities.Abstractions.Helper.IO;
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Animation.AnimatablePaths;
using Entities.Animation.AnimXCurves;
using Entities.Animation.Constraints;
using Entities.Animation.Curves;
using Entities.Animation.Curves.Collection;
using Entities.Animation.Layers;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.Material;
using Entities.Helper;
using Entities.Persistence;
using Entities.Pipeline;
using EntitiesExporters.Helper;
using EntitiesResources;
using EntityMathematics.Extensions;
using EntityTypes;
using EntityTypes.BlendShapes;
using EntityTypes.Bones;
using EntityTypes.Color;
using EntityTypes.Texture;
using Serilog;
using static EntitiesExporters.Importers.FBX.FbxSdkWrapper;

namespace EntitiesExporters.Importers.FBX
{
    /// <summary>
    /// Keeps no instance state. Every import path is static and passes its state through
    /// FbxImporterInternalOptions, so the four public entry points only choose between the file or
    /// stream source and the sync or async variant.
    /// </summary>
    public class FbxImporter : IImporter<FbxImporterOptions>
    {
        /// <summary>
        /// Shared by every import. Verbose progress goes here only when userOptions.Verbose is set,
        /// while errors such as bad normal or UV indices are logged regardless.
        /// </summary>
        protected static Serilog.ILogger s_logger = Logger.GetLogger().ForContext(typeof(FbxImporter));

        /// <summary>
        /// Serves two purposes: a threshold on squared lengths when blendshape deltas are filtered,
        /// and the tolerance in AreLongsEqual. As a squared-length limit it matches a distance of
        /// about 0.00316, since the square root of 1e-5 is roughly 0.003162.
        /// </summary>
        private const float PRECISION = 1e-05f;

        /// <summary>
        /// Multiplies degree values into radians in GetQuaternionFromAxis. For example, 90 times
        /// this factor gives about 1.5708 radians.
        /// </summary>
        private const float MathF_Deg2Rad = 0.017453292f;

        #region BlENDSHAPE
        /// <summary>
        /// Reads every blendshape deformer on the mesh geometry into meshComponent.blendshapes, one
        /// Blendshape per deformer. Channels that end up with the same name after prefix stripping
        /// are merged. The method must run after ImportMeshGeometry and ImportMeshNormals, because
        /// channel import compares shape points and normals against the mesh's vertices and
        /// normals.
        /// </summary>
        private static void ImportBlendShapes(FbxImporterInternalOptions options, IntPtr meshPtr, MeshComponent meshComponent,
            int[] triangleMappingInformation, CancellationToken token)
        {
            // Gets a geometry handle for the mesh, which the deformer count and deformer lookups
            // below require.
            IntPtr geometry = NativeMethods.ExposeFbxGeometry_New(meshPtr);

            int numberOfBlendShapes = NativeMethods.ExposeFbxGeometry_GetDeformerTypeCount(geometry, EDeformerType.eBlendShape);

            if (options.userOptions.Verbose) s_logger.Information($"File contains {numberOfBlendShapes} blendshapes");

            // The array is sized to the deformer count before the loop, and slot i is filled on
            // iteration i. If the loop stops early on cancellation, the throw at the end keeps the
            // partly filled array from reaching the caller as a finished result.
            meshComponent.blendshapes = new Blendshape[numberOfBlendShapes];

            for (int i = 0; i < numberOfBlendShapes && !token.IsCancellationRequested; i++)
            {
                IntPtr blendshape = NativeMethods.ExposeFbxGeometry_GetBlendshapeDeformer(geometry, i);

                // WrapperGetName takes the length getter and the copy function as a pair, so the
                // name buffer is sized from the native length before the copy.
                string blendShapeName = WrapperGetName(
                    blendshape, 
                    NativeMethods.ExposeBlendshape_GetShapeNameLength, 
                    NativeMethods.ExposeBlendshape_GetShapeName);

                int numberOfChannels = NativeMethods.ExposeBlendshape_GetShapeChannelCount(blendshape);

                if (options.userOptions.Verbose) s_logger.Information($"BlendShape contain {numberOfChannels} channels");

                // Created with room for every channel the deformer reports. PlaceChannel fills
                // that room, and ResizeChannels later trims it to the channels actually placed.
                Blendshape bs = new Blendshape(blendShapeName, numberOfChannels);

                if(options.userOptions.Verbose) s_logger.Information("Importer add new blendshape: "+blendShapeName);

                int addedChannels = 0;

                for (int j = 0; j < numberOfChannels && !token.IsCancellationRequested; j++)
                {
                    // Each call returns a complete channel built from its target shapes. The
                    // result may hold zero shapes when no target differs from the mesh.
                    var blendshapeChannel = ImportBlendshapeChannel(blendshape, j, options, meshPtr, meshComponent, triangleMappingInformation, token);


                    // Matching is by the stripped channel name. If two channels both reduce to
                    // "Smile", the second one's shapes are appended to the first channel and no
                    // new channel is placed.
                    var channelInMesh = bs.FindChannelByName(blendshapeChannel.name);

                    if (channelInMesh != null)
                    {
                        foreach (var shape in blendshapeChannel.Shapes)
                        {
                            // Null shapes are skipped so that AddShape and the renormalisation
                            // only ever see real shapes.
                            if(shape == null) continue;
                            channelInMesh.AddShape(shape);
                            // Runs after every single append, so the channel's weights are
                            // consistent again before the next shape is added.
                            channelInMesh.NormalizeShapeWeights();
                        }
                    }
                    else
                    {
                        // Counted only when a new channel is placed, so addedChannels ends up as
                        // the number of distinct names. For example, with three channels where the
                        // second merges into the first, addedChannels is 2.
                        bs.PlaceChannel(blendshapeChannel);
                        addedChannels++;
                    }

                }

                // Trims the channel storage to addedChannels, so capacity reserved for merged
                // duplicates does not remain as empty channels.
                bs.ResizeChannels(addedChannels);


                meshComponent.blendshapes[i] = bs;
            }

            // The loops above stop quietly on cancellation, and this line turns that into an
            // OperationCanceledException so the partial blendshapes never pass as a full result.
            token.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Builds one channel from its target shapes. Each target keeps only the vertices and
        /// normals that differ from the mesh, stored as sparse index and delta arrays. A target
        /// whose control-point count differs from the mesh's count produces no shape, and a target
        /// with no surviving difference adds nothing.
        /// </summary>
        private static BlendshapeChannel ImportBlendshapeChannel(IntPtr blendshapePtr, int blendshapeChannelIndex,
            FbxImporterInternalOptions options, IntPtr meshPtr, MeshComponent meshComponent,
            int[] triangleMappingInformation, CancellationToken token)
        {
            IntPtr blendshapeChannel = NativeMethods
                                        .ExposeBlendshape_GetShapeChannel(blendshapePtr, blendshapeChannelIndex);
            
            string name = WrapperGetName(
                blendshapeChannel, 
                NativeMethods.ExposeBlendshapeChannel_GetBlendshapeNameLength, 
                NativeMethods.ExposeBlendshapeChannel_GetBlendshapeName);
            // For example, "Head.Smile" becomes "Smile". The test is index > 0, so a name such as
            // ".Smile", whose only dot is at position 0, stays unchanged.
            int index = name.LastIndexOf('.');
            if (index > 0)
                name = name.Substring(index + 1);
            // Passed unchanged into the BlendshapeChannel constructor at the end of the method.
            float deformValue = NativeMethods.ExposeBlendshapeChannel_GetDeformValue(blendshapeChannel);

            if(options.userOptions.Verbose) s_logger.Information("- Importer add new blendshape channel: " + name);

            int numberOfTargetShapes = NativeMethods.ExposeBlendshapeChannel_GetTargetShapeCount(blendshapeChannel);

            List<BlendshapeShape> targetShapes = new List<BlendshapeShape>();

            for (int targetShapeIndex = 0; targetShapeIndex < numberOfTargetShapes && !token.IsCancellationRequested; targetShapeIndex++)
            {
                IntPtr targetShape = NativeMethods.ExposeBlendshapeChannel_GetTargetShape(blendshapeChannel, targetShapeIndex);

                // Set to true for every target read in this method. The filtering below therefore
                // always takes the absolute branches, and SetAbsolute records the flag so
                // ApplyGeometricTransformationForMeshIfUserSelected can later turn the stored
                // positions into deltas.
                var absoluteShape = true;
                string shapeName = WrapperGetName(targetShape, 
                                                    NativeMethods.ExposeShape_GetShapeNameLength, 
                                                    NativeMethods.ExposeShape_GetShapeName);

                //this is done because some apps (Maya at least) name the channel as "Blendshape.ChannelName"
                //and the shape as "Blendshape.ShapeName"
                //there's no way to differentiate them, so the "Blendshape" prefix has to be removed
                index = shapeName.LastIndexOf('.');
                // Substring(index) keeps the dot. For example, "Blendshape.Smile" becomes
                // ".Smile", unlike the channel name above, which starts after the dot.
                if (index > 0)
                    shapeName = shapeName.Substring(index);

                // The weight belongs to the target at this index within the channel and is stored
                // with the shape it produces.
                float weight = NativeMethods.ExposeBlendshapeChannel_GetWeights(blendshapeChannel, targetShapeIndex);
                
                int noPoints = NativeMethods.ExposeShape_GetControlPointsCount(targetShape);
                int meshCPoints = NativeMethods.ExposeMesh_GetNumberOfControlPoints(meshPtr);

                // Shape points are compared index by index against mesh vertices, so both must
                // have the same count. When the counts differ, the target is skipped without any
                // log message.
                if (meshCPoints == noPoints)
                {
                    // The native buffer holds four doubles per point, and only the first three are
                    // read. For example, point 2 occupies slots 8 to 11 and is read from slots 8,
                    // 9 and 10.
                    double[] buffer = new double[noPoints * 4];
                    bool success = NativeMethods.ExposeShape_GetControlPointBuffer(targetShape, buffer);

                    if (!success)
                    {
                        // The exception ends the whole mesh import and propagates out through
                        // ImportFbxSceneToNewWorld.
                        throw new Exception("ExposedShape import, buffer calculated improperly");
                    }

                    Vector3[] vertexDeltas = new Vector3[noPoints];
                    for (int pointIdx = 0; pointIdx < noPoints && !token.IsCancellationRequested; pointIdx++)
                    {
                        // Despite the array's name, at this point it holds the shape's raw
                        // control-point positions in file units. The filtering loop below replaces
                        // them with compacted, scaled values.
                        vertexDeltas[pointIdx] = ReadFloatVectorFromBuffer(buffer, pointIdx * 4);
                    }

                    // Each layer with a handle overwrites normalDeltas, so the normals from the
                    // last processed layer are the ones used.
                    int noLayers = NativeMethods.ExposeShape_GetLayerCount(targetShape);

                    Vector3[] normalDeltas = null;
                    for (int layerIdx = 0; layerIdx < noLayers && !token.IsCancellationRequested; layerIdx++)
                    {
                        IntPtr shapeLayer = NativeMethods.ExposeShape_GetLayerAt(targetShape, layerIdx);

                        if (targetShape == IntPtr.Zero)
                        {
                            continue;
                        }
                        else
                        {
                            // The returned array is indexed like the mesh's normal array and has
                            // one entry per mesh normal.
                            normalDeltas = ExtractShapeNormals(meshPtr, shapeLayer, noPoints, triangleMappingInformation, token);
                        }
                    }

                    int diffCount = 0;
                    // Mesh vertices were already multiplied by unitsScaleFactor, while raw shape
                    // points were not. Multiplying a mesh vertex by invScale brings it back to
                    // file units for the comparison. For example, with a factor of 0.01, a mesh
                    // vertex of 1.0 compares against a raw value of 100.
                    float invScale = 1f / options.unitsScaleFactor;
                    int width = vertexDeltas.Length;

                    // Both indices and vertexDeltas are compacted in place with diffCount as the
                    // write position. Because diffCount never exceeds i, a write never overwrites
                    // an entry the loop has yet to read.
                    int[] indices = new int[noPoints];

                    //Remove vertex less than PRECISION and calculate the actual difference of the shape
                    // with respect to the original mesh
                    for (int i = 0; i < noPoints && !token.IsCancellationRequested; i++)
                    {
                        if (!absoluteShape)
                        {
                            //Shape is relative, we need to check an increase > PRECISION, otherwise it will be ignored
                            if (vertexDeltas[i].LengthSquared() < PRECISION)
                                continue;

                            indices[diffCount] = i;

                            // Relative data would already be a delta, so it is only scaled into
                            // scene units and not compared against the mesh.
                            vertexDeltas[diffCount] = options.unitsScaleFactor * vertexDeltas[i];

                            diffCount++;
                        }
                        else
                        {
                            //In our implementation shapes must be relatives, so we need to compute vi' - vi where
                            // vi' = the remaining vertex of the shape, vi the correspondent on the object.
                            //Only vertices whose distance is bigger than our threshold are kept
                            if (
                                (vertexDeltas[i] - invScale * meshComponent.vertices[i])
                                .LengthSquared()
                                > PRECISION)
                            {
                                // Worked example with a factor of 0.01 and mesh vertex (1,0,0): a
                                // raw point (100,0,0) differs by 0 and is dropped. A raw point
                                // (101,0,0) differs by a squared length of 1, which exceeds 1e-5,
                                // so it is kept and stored as the scaled absolute position
                                // (1.01,0,0). It becomes a delta only later.
                                indices[diffCount] = i;

                                vertexDeltas[diffCount] = options.unitsScaleFactor * vertexDeltas[i];

                                diffCount++;
                            }
                        }
                    }

                    token.ThrowIfCancellationRequested();

                    int normDiffCount = 0;
                    // Zero when no shape layer produced normals or when the mesh has no normals.
                    // In that case the normal loop is skipped and normalIndices is empty.
                    int normalCount = normalDeltas != null ? normalDeltas.Length : 0;
                    int[] normalIndices = normalCount > 0 ? new int[normalCount] : Array.Empty<int>();

                    for (int i = 0; i < normalCount && !token.IsCancellationRequested; i++)
                    {

                        token.ThrowIfCancellationRequested();

                        // Near-zero normal vectors are dropped first, whichever branch would
                        // otherwise apply.
                        if (normalDeltas[i].LengthSquared() < PRECISION)
                            continue;
                        else if (!absoluteShape)
                        {
                            normalIndices[normDiffCount] = i;

                            normalDeltas[normDiffCount] = normalDeltas[i];

                            normDiffCount++;
                        }
                        else
                        {

                            // Normals are compared by direction against the mesh normal with the
                            // same index. Both must be roughly unit length for the threshold below
                            // to mean an angle.
                            float dot = Vector3.Dot(normalDeltas[i], meshComponent.normals[i]);

                            // For unit vectors, a 1° difference gives a dot of about 0.99985,
                            // which is dropped, while 2° gives about 0.99939, which is kept. The
                            // absolute value means a normal pointing exactly opposite is also
                            // dropped.
                            if (Math.Abs(dot) < 0.9999f)
                            {
                                normalIndices[normDiffCount] = i;

                                normalDeltas[normDiffCount] = normalDeltas[i];

                                normDiffCount++;
                            }
                        }
                    }

                    token.ThrowIfCancellationRequested();

                    // A target yields a shape when at least one vertex or one normal differs.
                    // Otherwise nothing is added for it and the channel simply has fewer shapes.
                    if (diffCount > 0 || normDiffCount > 0)
                    {
                        //Resize our buffers to fit the size of the idxs and deltas
                        Array.Resize(ref indices, diffCount);

                        Array.Resize(ref vertexDeltas, diffCount);

                        // For example, with 10 vertex differences and 60 normal differences, 60
                        // exceeds 50, so every normal of this shape is discarded.
                        if (normDiffCount > diffCount * 5)
                        {
                            /* NOTE:
                             * Somehow Lightwave5 exports number of deltas greater the original number of vertices
                             * and all the normals are out of place (the normCount > 5 x 'processed normals') so we consider
                             *  this to be a bug on the exporter, and discard all the normals at this blendshape.
                             */
                            normDiffCount = 0;
                        }

                        // Trims normalIndices to the surviving count. Zero becomes the shared
                        // empty array, so a discarded normal set never leaves stale indices
                        // behind.
                        if (normalIndices.Length > normDiffCount)
                        {
                            if (normDiffCount == 0)
                                normalIndices = Array.Empty<int>();
                            else
                                Array.Resize(ref normalIndices, normDiffCount);
                        }

                        // Applies the same trimming to the normal deltas so that their length
                        // matches normalIndices.
                        if (normalDeltas != null && normalDeltas.Length > normDiffCount)
                        {
                            if (normDiffCount == 0)
                                normalDeltas = Array.Empty<Vector3>();
                            else
                                Array.Resize(ref normalDeltas, normDiffCount);
                        }

                        // The index arrays map each stored delta back to its vertex or normal, so
                        // the shape is sparse. Only entries that passed the filters are kept.
                        BlendshapeShape shape = new BlendshapeShape(shapeName, weight, indices, normalIndices, vertexDeltas, normalDeltas, null);

                        shape.SetAbsolute(absoluteShape);

                        targetShapes.Add(shape);

                        if (options.userOptions.Verbose) s_logger.Information("-- Importer add new blendshape channel shape: " + shapeName);
                    }
                }
            }

            // The channel may hold zero shapes. ApplyGeometricTransformationForMeshIfUserSelected
            // skips such channels.
            return new BlendshapeChannel(name, targetShapes.ToArray(), deformValue);
        }

        /// <summary>
        /// Copies the shape layer's normal element into a double buffer with four values per normal
        /// and returns the first three of each. The result is sized by the mesh's normal count, and
        /// entries are read straight from the normals buffer in stored order. The reference buffer,
        /// mapping mode and reference mode are fetched alongside the copy.
        /// </summary>
        private static Vector3[] ExtractShapeNormals(IntPtr meshPtr, IntPtr shapeLayerPtr,
                                                     int meshControlPointsCount, int[] triangleMappingInformation,
                                                     CancellationToken token)
        {
            IntPtr shapeLayerElementNormals = NativeMethods.ExposeLayer_GetNormalsElement(shapeLayerPtr);

            int normalCount = NativeMethods.ExposeMesh_GetNumberOfNormals(meshPtr);

            // A mesh without normals gives an empty array, and the caller then keeps no normal
            // differences.
            if (normalCount == 0)
                return Array.Empty<Vector3>();

            int normalReferenceCount = NativeMethods.ExposeMesh_GetNumberOfNormalReferences(meshPtr);

            double[] normalsBuffer = new double[normalCount * 4];
            int[] referenceBuffer = new int[normalReferenceCount];
            // A single native call fills both the normal values and the reference indices, so both
            // buffers must be allocated at their full sizes beforehand.
            NativeMethods.ExposeLayerElementNormal_CopyToBuffer(shapeLayerElementNormals, normalsBuffer, referenceBuffer);

            FbxLayerElement_EMappingMode mappingMode =
                (FbxLayerElement_EMappingMode)NativeMethods.ExposeLayerElementNormal_GetMappingMode(shapeLayerElementNormals);
            FbxLayerElement_EReferenceMode referenceMode =
                (FbxLayerElement_EReferenceMode)NativeMethods.ExposeLayerElementNormal_GetReferenceMode(shapeLayerElementNormals);

            Vector3[] data = new Vector3[normalCount];

            for (int i = 0; i < normalCount && !token.IsCancellationRequested; i++)
            {
                data[i] = ReadFloatVectorFromBuffer(normalsBuffer, i * 4);
            }

            token.ThrowIfCancellationRequested();

            return data;
        }


        /// <summary>
        /// Resolves which direct-array entry belongs to polygon vertex pIndex and copies it into
        /// buffer. eDirect uses pIndex itself. eIndexToDirect looks the index up first, and a
        /// negative result leaves buffer untouched. The resolved index is returned; for any other
        /// reference mode the id passed in is returned unchanged.
        /// </summary>
        private static int ExtractShapeNormalsByPolygonVertex(
            FbxLayerElement_EReferenceMode referenceMode,
            int id, int pIndex,
            IntPtr shapeLayerElementNormals, double[] buffer)
        {
            switch (referenceMode)
            {
                case FbxLayerElement_EReferenceMode.eDirect:
                    id = pIndex;
                    NativeMethods.ExposeLayerElementNormal_GetDirectArrayAt(shapeLayerElementNormals, pIndex, buffer);
                    break;
                case FbxLayerElement_EReferenceMode.eIndexToDirect:
                    id = NativeMethods.ExposeLayerElementNormal_GetIndexArrayAt(shapeLayerElementNormals, pIndex);
                    if (id < 0)
                    {
                        //This shouldn't happen ?!
                    }
                    else
                    {
                        NativeMethods.ExposeLayerElementNormal_GetDirectArrayAt(shapeLayerElementNormals, id, buffer);
                    }
                    break;
            }

            return id;
        }

        /// <summary>
        /// Same resolution as the polygon-vertex variant, keyed by control-point index. For
        /// eIndexToDirect, the index array entry at that control point chooses the direct entry
        /// that is copied.
        /// </summary>
        private static int ExtractShapeNormalsByControlPoint(FbxLayerElement_EReferenceMode referenceMode,
            int id, int controlPointIndex,
            IntPtr shapeLayerElementNormals, double[] buffer)
        {
            switch (referenceMode)
            {
                case FbxLayerElement_EReferenceMode.eDirect:
                    id = controlPointIndex;
                    NativeMethods.ExposeLayerElementNormal_GetDirectArrayAt(shapeLayerElementNormals, id, buffer);
                    break;
                case FbxLayerElement_EReferenceMode.eIndexToDirect:
                    id = NativeMethods.ExposeLayerElementNormal_GetIndexArrayAt(shapeLayerElementNormals, controlPointIndex);
                    if (id < 0)
                    {
                        //This shouldn't happen ?!
                    }
                    else
                    {
                        NativeMethods.ExposeLayerElementNormal_GetDirectArrayAt(shapeLayerElementNormals, id, buffer);
                    }

                    break;
            }

            return id;
        }
        #endregion


        #region IMPORT_INTERFACE
        /// <summary>
        /// All four public entry points forward to the static import methods, so no importer
        /// instance holds state between calls.
        /// </summary>
        public async Task<World> ReadWorldAsync(string filename, FbxImporterOptions options, CancellationToken token = default)
        {
            return await ImportFbxDataToNewWorldAsynchronous(filename, options, token);
        }

        public async Task<World> ReadWorldAsync(MemoryStream stream, FbxImporterOptions options, CancellationToken token = default)
        {
            return await ImportFbxDataToNewWorldAsynchronous(stream, options, token);
        }

        public World ReadWorldSync(string filename, FbxImporterOptions options, CancellationToken token = default)
        {
            return ImportFbxDataToNewWorldSynchronous(filename, options, token);
        }

        public World ReadWorldSync(MemoryStream stream, FbxImporterOptions options, CancellationToken token = default)
        {
            return ImportFbxDataToNewWorldSynchronous(stream, options, token);
        }
        #endregion



        #region IMPORT_WORLD

        /// <summary>
        /// Runs the synchronous import on a dedicated background thread and reports the result
        /// through a TaskCompletionSource. OperationCanceledException sets the task to cancelled,
        /// and any other exception faults it. The task is inspected once right after Start, and a
        /// task still running at that point is returned as is. IsBackground means the thread does
        /// not keep the process alive.
        /// </summary>
        private static Task<World> ImportFbxDataToNewWorldAsynchronous(string filename, FbxImporterOptions options, CancellationToken token)
        {
            // Filename is also read later by texture lookup and by ValidateTextureFilePath, which
            // search next to the FBX file.
            options.Filename = filename;
            var tcs = new TaskCompletionSource<World>();
            var thread = new Thread(() => {
                try
                {
                    var world = ImportFbxDataToNewWorldSynchronous(filename, options, token);
                    tcs.SetResult(world);
                }
                catch (OperationCanceledException) { tcs.SetCanceled(); } 
                catch(Exception e) 
                { 
                    tcs.SetException(e);
                }
            }) { IsBackground = true };
            thread.Start();
            var task = tcs.Task;
            if (task.IsCanceled) throw new OperationCanceledException();
            if (task.Exception != null) throw task.Exception;
            return task;
        }

        /// <summary>
        /// Stream variant of the threaded import. Unlike the path variant, it does not set
        /// options.Filename, so texture lookups use whatever the caller put there.
        /// </summary>
        private static Task<World> ImportFbxDataToNewWorldAsynchronous(MemoryStream stream, FbxImporterOptions options, CancellationToken token)
        {
            var tcs = new TaskCompletionSource<World>();
            var thread = new Thread(() => {
                try
                {
                    var world = ImportFbxDataToNewWorldSynchronous(stream, options, token);
                    tcs.SetResult(world);
                }
                catch (OperationCanceledException) { tcs.SetCanceled(); } 
                catch(Exception e) 
                { 
                    tcs.SetException(e);
                }
            }) { IsBackground = true };
            thread.Start();
            var task = tcs.Task;
            if (task.IsCanceled) throw new OperationCanceledException();
            if (task.Exception != null) throw task.Exception;
            return task;
        }

        /// <summary>
        /// The native loader takes a raw pointer and a length, so the stream's bytes are copied
        /// into unmanaged memory first. The finally block frees that memory on every path.
        /// FreeHGlobal with IntPtr.Zero does nothing, so a failed allocation is also covered.
        /// </summary>
        private static World ImportFbxDataToNewWorldSynchronous(MemoryStream stream, FbxImporterOptions options, CancellationToken token)
        {
            s_logger.Information("FBX Importer trying to import bytes");

            IntPtr unmanagedPointer = IntPtr.Zero;

            try
            {
                unmanagedPointer = Marshal.AllocHGlobal((int)stream.Length);
                // MemoryStream.ToArray copies the full contents whatever the stream's Position is,
                // so the scene is always read from byte 0.
                Marshal.Copy(stream.ToArray(), 0, unmanagedPointer, (int)stream.Length);

                return ImportFbxSceneToNewWorld(
                    () => NativeMethods.ExposeScene_LoadFbxFromBytes(unmanagedPointer, (int)stream.Length, options.redirectStdHandles),
                    options, token);
            }
            finally
            {
                Marshal.FreeHGlobal(unmanagedPointer);
            }
        }

        /// <summary>
        /// Path variant. It records the file name in the options before loading so that later
        /// texture searches can find the file's directory.
        /// </summary>
        private static World ImportFbxDataToNewWorldSynchronous(string fileName, FbxImporterOptions options, CancellationToken token)
        {
            //Outputs info messages
            s_logger.Information("FBX Importer trying to import: '" + fileName + "'");
            options.Filename = fileName;
            return ImportFbxSceneToNewWorld(
                () => NativeMethods.ExposeScene_LoadFbxFromFile(new StringBuilder(fileName), options.redirectStdHandles),
                options, token);
        }

        /// <summary>
        /// Loads the scene through the supplied delegate, then checks it and the native output
        /// buffers. Any error text or an invalid scene makes the method return an empty World
        /// instead of throwing. The finally block destroys the scene, so no native pointer taken
        /// from it may outlive this call; options.world holds only managed data when it is
        /// returned.
        /// </summary>
        private static World ImportFbxSceneToNewWorld(Func<IntPtr> loadScene, FbxImporterOptions userOptions,
            CancellationToken token)
        {
            IntPtr scene = IntPtr.Zero;
            try
            {
                scene = loadScene.Invoke();
                bool isValid = NativeMethods.ExposeScene_IsSceneValid(scene);

                if (userOptions.Verbose) s_logger.Information($"Was file loaded successfully? '{isValid}'");

                if (userOptions.Verbose) LogStdOut(scene);
                // Any text in the native error buffer counts as failure here, even when the scene
                // itself reports valid.
                if (!isValid || LogStdErr(scene))
                {
                    s_logger.Error("Aborting FBX import. See console for error logging.");
                    return new World();
                }

                // The internal options object is what every import stage shares. It is created
                // only after the scene passes validation.
                FbxImporterInternalOptions options = new FbxImporterInternalOptions();
                options.userOptions = userOptions;
                options.world = new World();

                options.scenePtr = scene;

                //Equivalent to FBXImporter::doImport and FBXImporter::importObjects
                PopulateWorldWithFbxScene(options, token);

                if (userOptions.Verbose)
                {
                    LogStdOut(scene);
                }
                // After a successful import, error output is logged but its result is ignored, so
                // the populated world is still returned.
                LogStdErr(scene);

                s_logger.Information("File successfully imported.");


                return options.world;

            }
            finally
            {
                if(scene != IntPtr.Zero)
                    NativeMethods.ExposeScene_Destroy(scene);
            }

        }
        /// <summary>
        /// Logs native output only when Verbose is set, unlike the IntPtr overload, which logs
        /// unconditionally.
        /// </summary>
        private static void LogStdOut(FbxImporterInternalOptions options)
        {
            if (options.userOptions.Verbose)
            {
                LogStdOut(options.scenePtr);
            }
        }
        private static void LogStdOut(IntPtr scenePtr)
        {
            // Zero or negative size means there is no output to copy. The size is also used as the
            // StringBuilder capacity for the copy.
            int outputFileBufferSize = NativeMethods.ExposeScene_GetOutputFileBufferSize(scenePtr);
            if (outputFileBufferSize > 0)
            {
                StringBuilder stdOutStringBuilder = new StringBuilder(outputFileBufferSize);
                NativeMethods.ExposeScene_CopyOutputFileToBuffer(scenePtr, stdOutStringBuilder, outputFileBufferSize);
                s_logger.Information(stdOutStringBuilder.ToString());
            }
        }
        /// <summary>
        /// Forwards to the handle overload with the scene stored in the options.
        /// </summary>
        private static bool LogStdErr(FbxImporterInternalOptions options)
        {
            return LogStdErr(options.scenePtr);
        }
        /// <summary>
        /// Logs any native error text and returns true whenever the error buffer is non-empty,
        /// which callers use as a failure flag.
        /// </summary>
        private static bool LogStdErr(IntPtr scenePtr)
        {
            int errorOutputFileBufferSize = NativeMethods.ExposeScene_GetErrorOutputFileBufferSize(scenePtr);
            if (errorOutputFileBufferSize > 0)
            {
                StringBuilder stdErrStringBuilder = new StringBuilder(errorOutputFileBufferSize);
                NativeMethods.ExposeScene_CopyErrorOutputFileToBuffer(scenePtr, stdErrStringBuilder, errorOutputFileBufferSize);
                s_logger.Error($"Error:\n{stdErrStringBuilder}");
            }
            return errorOutputFileBufferSize > 0;
        }
        /// <summary>
        /// Runs the import stages in a required order. Units and axes are fixed before any
        /// transform is read. The hierarchy stage must come first among the entity stages because
        /// it fills nodeIdToEntityMap and sceneRootEntity, which skeleton, mesh, animation and pose
        /// stages all look up.
        /// </summary>
        private static void PopulateWorldWithFbxScene(FbxImporterInternalOptions options, CancellationToken token)
        {
            // Units are normalised before the scaling factor is read, so the factor below refers
            // to the converted scene.
            NativeMethods.ExposeScene_SetUnitScaleToCm(options.scenePtr);

            float unitScaleFactor = NativeMethods.ExposeScene_GetUnitScalingFactor(options.scenePtr);
            // Example: a factor of 1.0 with RescaleToMeters gives 0.01, so a vertex coordinate of
            // 250 becomes 2.5. Without the option the factor is used unchanged.
            float metersFactor = options.userOptions.RescaleToMeters ? unitScaleFactor * 0.01f : unitScaleFactor;
            // Every translation, vertex, bind-pose translation and position curve is multiplied by
            // this value, so all positional data shares one scale.
            options.unitsScaleFactor = metersFactor;

            FbxAxisSystem_EUpVector originalUpVector =
                (FbxAxisSystem_EUpVector)NativeMethods.ExposeScene_GetUpVector(options.scenePtr);

            FbxAxisSystem_EFrontVector originalFrontVector =
                (FbxAxisSystem_EFrontVector)NativeMethods.ExposeScene_GetFrontVector(options.scenePtr);

            FbxAxisSystem_ECoordSystem originalCoordSystem =
                (FbxAxisSystem_ECoordSystem)NativeMethods.ExposeScene_GetCoordSystem(options.scenePtr);

            if(options.userOptions.Verbose) s_logger.Information($"Original scene axis system: {originalUpVector}, {originalFrontVector}, {originalCoordSystem}");

            if(options.userOptions.Verbose) s_logger.Information($"Original up axis: {NativeMethods.ExposeScene_GetOriginalUpAxis(options.scenePtr)}. 0 is X, 1 is Y, 2 is Z axis.");

            // The axis conversion changes the scene in place before any node transform is
            // evaluated. It also makes ProxyGetRotationOrder fall back to XYZ order.
            if (options.userOptions.ConvertSpace)
            {
                if(options.userOptions.Verbose) s_logger.Information("Converting space to LeftHandAxisSystem");

                NativeMethods.ExposeScene_SetLeftHandAxisSystem(options.scenePtr);
                
                if(options.userOptions.Verbose) s_logger.Information($"Converted scene axis system: {(FbxAxisSystem_EUpVector)NativeMethods.ExposeScene_GetUpVector(options.scenePtr)}, " +
                                $"{(FbxAxisSystem_EFrontVector)NativeMethods.ExposeScene_GetFrontVector(options.scenePtr)}, " +
                                $"{(FbxAxisSystem_ECoordSystem)NativeMethods.ExposeScene_GetCoordSystem(options.scenePtr)}");
            }

            ImportNodeHierarchy(options, token);
            // Runs whatever the ImportMesh option says, so skeleton bone components exist even
            // when meshes are not imported.
            ImportSkeleton(options);
            if (options.userOptions.ImportMesh)
            {
                ImportMesh(options, token);
            }
            if (options.userOptions.ImportAnimations)
                ImportAnimations(options, token);

            // Runs after animation import and overwrites local rotations only, so it also affects
            // entities that have no animation curves.
            if (options.userOptions.UseFirstFrameAsReferencePose)
                SetPoseFromFirstFrame(options, token);

        }
        /// <summary>
        /// Visits the root and then every descendant, depth first and parent before child. The root
        /// receives IntPtr.Zero as its parent. Unlike the single-argument overload, a missing root
        /// is not checked here.
        /// </summary>
        private static void ForEachNodeInSceneDo(IntPtr scenePtr, Action<IntPtr, IntPtr> action)
        {
            IntPtr rootNodePtr = NativeMethods.ExposeScene_GetRootNode(scenePtr);

            ForEachNodeInHierarchyDo(rootNodePtr, IntPtr.Zero, action);
        }

        /// <summary>
        /// Throws when the scene has no root node, and otherwise visits every node with the parent
        /// argument dropped.
        /// </summary>
        private static void ForEachNodeInSceneDo(IntPtr scenePtr, Action<IntPtr> action)
        {
            IntPtr rootNodePtr = NativeMethods.ExposeScene_GetRootNode(scenePtr);
            if (rootNodePtr == IntPtr.Zero) throw new Exception("cannot load root node from scene");

            ForEachNodeInHierarchyDo(rootNodePtr, IntPtr.Zero, (nodePtr, parentPtr) => action(nodePtr));
        }

        /// <summary>
        /// Pre-order visiting guarantees that a node's parent has been processed before the node.
        /// ImportNodeFromHierarchy depends on this when it looks the parent up in the map.
        /// Recursion depth equals the depth of the hierarchy.
        /// </summary>
        private static void ForEachNodeInHierarchyDo(IntPtr nodePtr, IntPtr parentNodePtr, Action<IntPtr, IntPtr> action)
        {
            action(nodePtr, parentNodePtr);

            int noChilds = NativeMethods.ExposeNode_GetChildCount(nodePtr);

            for (int i = 0; i < noChilds; i++)
            {
                IntPtr childPtr = NativeMethods.ExposeNode_GetChildAtIndex(nodePtr, i);

                ForEachNodeInHierarchyDo(childPtr, nodePtr, action);
            }
        }

        /// <summary>
        /// Creates one entity per scene node, keyed by the node's unique id, and publishes the map
        /// read-only for every later stage. The scene's own root node is visited first and added
        /// first as a root entity, which is why RootEntities[0] is taken as the imported root.
        /// </summary>
        private static void ImportNodeHierarchy(FbxImporterInternalOptions options, CancellationToken token)
        {
            Dictionary<ulong, Entity> nodeIdToEntityMap = new Dictionary<ulong, Entity>();

            IntPtr rootNodePtr = NativeMethods.ExposeScene_GetRootNode(options.scenePtr);
            if (options.userOptions.Verbose) s_logger.Information("Root node name = " + GetNameOfNode(rootNodePtr));
            
            ForEachNodeInHierarchyDo(rootNodePtr, IntPtr.Zero,
                (nodePtr, parentPtr) => ImportNodeFromHierarchy(options, nodeIdToEntityMap, nodePtr, parentPtr, token));

            options.nodeIdToEntityMap = new ReadOnlyDictionary<ulong, Entity>(nodeIdToEntityMap);

            options.sceneRootEntity = options.world.RootEntities[0];
            // The marker component goes onto the entity created for the scene root node.
            options.sceneRootEntity.AddComponent<ImportedRootComponent>();

            if (options.userOptions.OverrideRootName)
            {
                options.sceneRootEntity.Rename(options.userOptions.CustomRootName);
            }
        }

        /// <summary>
        /// Creates the node's entity, adds it as a root, then re-parents it when the node has a
        /// parent. persistLocalValues keeps local values during re-parenting, and the node's local
        /// transform is written afterwards. A parent missing from the map, or a duplicate unique id
        /// on Add, throws.
        /// </summary>
        private static void ImportNodeFromHierarchy(FbxImporterInternalOptions options,
            Dictionary<ulong, Entity> nodeIdToEntityMap, IntPtr nodePtr, IntPtr parentPtr, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            Entity entity = EntityFactory.CreateEntityWithTransform(GetNameOfNode(nodePtr));


            options.world.AddEntityAsRoot(entity);


            if (parentPtr != IntPtr.Zero)
            {
                ulong parentId = NativeMethods.ExposeNode_GetUniqueID(parentPtr);

                // The parent is always present because the traversal is pre-order.
                Entity parentEntity = nodeIdToEntityMap[parentId];
                
                entity.SetParent(parentEntity, persistLocalValues: true);
             }

            ulong nodeId = NativeMethods.ExposeNode_GetUniqueID(nodePtr);

            nodeIdToEntityMap.Add(nodeId, entity);
            
            var noChilds = NativeMethods.ExposeNode_GetChildCount(nodePtr);

            if(options.userOptions.Verbose) s_logger.Information($"Importing node to hierarchy '{GetNameOfNode(nodePtr)}' " +
                $"with parent '{entity.parent?.name}' and #children {noChilds}");
            
            // Runs after re-parenting, so the values set are local to the final parent.
            SetTransformDataOfNode(options, nodePtr, entity);
        }

        /// <summary>
        /// Reads the node's name through the native length and copy calls. It adds one to the
        /// capacity for the terminating character, then sanitises the result for entity naming.
        /// </summary>
        private static string GetNameOfNode(IntPtr nodePtr)
        {
            int nameLength = NativeMethods.ExposeNode_GetLengthOfName(nodePtr);
            StringBuilder builder = new StringBuilder(nameLength + 1);
            NativeMethods.ExposeNode_CopyNameToBuffer(nodePtr, builder, builder.Capacity);

            return SanitizeEntitiesObjectName(builder.ToString());
        }

        /// <summary>
        /// For example, "Arm.L@2" becomes "Arm_L#2".
        /// </summary>
        private static string SanitizeEntitiesObjectName(string name)
        {
            return name.Replace('.', '_').Replace('@', '#');
        }

        /// <summary>
        /// Evaluates the node's local transform as 16 doubles, decomposes it, and writes
        /// translation, rotation and scale to the entity. Only translation is multiplied by
        /// unitsScaleFactor, because rotation and scale have no units.
        /// </summary>
        private static void SetTransformDataOfNode(FbxImporterInternalOptions options, IntPtr nodePtr, Entity entity)
        {
            double[] buffer = new double[16];
            NativeMethods.ExposeNode_EvaluateLocalTransform(nodePtr, buffer);
            Matrix4x4 trs = new Matrix4x4();
            trs.CreateMatrixFromBuffer(buffer);

            System.Numerics.Matrix4x4.Decompose(trs, out var scaling, out var rotation, out var translation);
            entity.transform.SetLocalPosition(translation * options.unitsScaleFactor);
            entity.transform.SetLocalRotation(rotation);
            entity.transform.SetLocalScale(scaling);
        }
        #endregion

        /// <summary>
        /// Walks every scene node from the root and tags the entities of skeleton nodes with an
        /// FBXSkeletonBoneComponent. Requires nodeIdToEntityMap from ImportNodeHierarchy.
        /// </summary>
        private static void ImportSkeleton(FbxImporterInternalOptions options)
        {
            if(options.userOptions.Verbose) s_logger.Information("ImportSkeleton");
            IntPtr rootNodePtr = NativeMethods.ExposeScene_GetRootNode(options.scenePtr);

            ImportSkeletonBoneRecursively(options, rootNodePtr);
        }



        /// <summary>
        /// Adds a bone component to skeleton nodes and then recurses into all children, so bones
        /// nested under non-bone nodes are still found.
        /// </summary>
        private static void ImportSkeletonBoneRecursively(FbxImporterInternalOptions options, IntPtr nodePtr)
        {
            if (NativeMethods.ExposeNode_IsSkeletonBone(nodePtr))
            {
                ulong id = NativeMethods.ExposeNode_GetUniqueID(nodePtr);
                
                FbxSkeleton_EType skeletonType =
                    (FbxSkeleton_EType)NativeMethods.ExposeNode_GetSkeletonType(nodePtr);

                Entity entity = options.nodeIdToEntityMap[id];
                FBXSkeletonBoneComponent boneComponent = entity.AddComponent<FBXSkeletonBoneComponent>();

                // Native eLimb is stored as LIMB_NODE with the skeleton length, and eLimbNode is
                // stored as LIMB with the skeleton size. Root and effector bones get no size. Any
                // other type throws NotImplementedException, which ends the import.
                switch (skeletonType)
                {
                    case FbxSkeleton_EType.eRoot:
                        boneComponent.SkeletonBoneType = FBXSkeletonBoneType.SKELETON_ROOT;
                        break;
                    case FbxSkeleton_EType.eLimb:
                        boneComponent.SkeletonBoneType = FBXSkeletonBoneType.LIMB_NODE;
                        boneComponent.Size = (float)NativeMethods.ExposeNode_GetSkeletonLength(nodePtr);
                        break;
                    case FbxSkeleton_EType.eLimbNode:
                        boneComponent.SkeletonBoneType = FBXSkeletonBoneType.LIMB;
                        boneComponent.Size = (float)NativeMethods.ExposeNode_GetSkeletonSize(nodePtr);
                        break;
                    case FbxSkeleton_EType.eEffector:
                        boneComponent.SkeletonBoneType = FBXSkeletonBoneType.EFFECTOR;
                        break;
                    default:
                        throw new NotImplementedException($"Unknown skeleton type {skeletonType}");
                }

            }

            int noChilds = NativeMethods.ExposeNode_GetChildCount(nodePtr);

            for (int i = 0; i < noChilds; i++)
            {
                IntPtr childPtr = NativeMethods.ExposeNode_GetChildAtIndex(nodePtr, i);

                ImportSkeletonBoneRecursively(options, childPtr);
            }
        }

        /// <summary>
        /// Replaces every node's local rotation with its rotation evaluated at time zero. The stack
        /// count is only logged.
        /// </summary>
        private static void SetPoseFromFirstFrame(FbxImporterInternalOptions options, CancellationToken token)
        {
            if(options.userOptions.Verbose) s_logger.Information("SetPoseFromFirstFrame");
            int noAnims = NativeMethods.ExposeScene_GetNumberOfAnimationStacks(options.scenePtr);
            if(options.userOptions.Verbose) s_logger.Information($"SetPoseFromFirstFrame.ExposeScene_GetNumberOfAnimationStacks={noAnims}");

            // to avoid updating every frame when we set all the rotations
            options.sceneRootEntity.transform.FreezeInternalUpdate();

            // The freeze and unfreeze calls around this traversal bracket all of the rotation
            // writes, so the root's internal updates are suspended for the whole loop.
            ForEachNodeInSceneDo(options.scenePtr, (nodePtr) => SetNodePoseFromFirstFrame(options, nodePtr, token));

            options.sceneRootEntity.transform.UnFreezeInternalUpdate();
        }

        private static void SetNodePoseFromFirstFrame(FbxImporterInternalOptions options, IntPtr nodePtr, CancellationToken token)
        { 
            double[] buffer = new double[16];

            // NOTE: AT TIME ZERO
            NativeMethods.ExposeNode_EvaluateLocalTransformAtTime(nodePtr, 0, buffer);
            Matrix4x4 trs = new Matrix4x4();
            trs.CreateMatrixFromBuffer(buffer);

            // Only the rotation is applied. Translation and scale from the decomposition are not
            // written to the entity.
            var success = System.Numerics.Matrix4x4.Decompose(trs, out var scaling, out var rotation, out var translation);

            // When decomposition fails, the entity keeps the rotation set during hierarchy import.
            if (success)
            {
                ulong id = NativeMethods.ExposeNode_GetUniqueID(nodePtr);

                Entity entity = options.nodeIdToEntityMap[id];
                entity.transform.SetLocalRotation(rotation);
            }
            else if (options.userOptions.Verbose)
            {
                s_logger.Information("[SetNodePoseFromFirstFrame] unable to decompose matrix");
            }
        }

        /// <summary>
        /// Creates one CharacterClip per animation stack. A non-negative AnimationStackIndex
        /// restricts the import to that single stack, and a negative value imports every stack.
        /// Each stack adds a new AnimatableComponent to the root entity and stores it in options,
        /// so the curve import for that stack resolves paths against its own component.
        /// </summary>
        private static void ImportAnimations(FbxImporterInternalOptions options, CancellationToken token)
        {
            if(options.userOptions.Verbose) s_logger.Information("ImportAnimations");
            // from Z3Importer::importAnimations
            int noAnims = NativeMethods.ExposeScene_GetNumberOfAnimationStacks(options.scenePtr);
            if(options.userOptions.Verbose) s_logger.Information($"ImportAnimations.ExposeScene_GetNumberOfAnimationStacks={noAnims}");

            for (int i = 0; i < noAnims && !token.IsCancellationRequested; i++)
            {

                if (options.userOptions.AnimationStackIndex >= 0 && options.userOptions.AnimationStackIndex != i) continue;

                AnimationClip animation = new CharacterClip();

                options.world.AddClipPlayer(animation);

                // With several stacks, the root entity receives one AnimatableComponent per stack,
                // and options.animatableComponent ends up referring to the last one.
                options.animatableComponent = options.sceneRootEntity.AddComponent<AnimatableComponent>(); ;
                
                animation.mainTarget.component = options.animatableComponent;
                
                TimeActionInstanceLayer layer = animation.AddTimeActionLayerWithTarget("", options.animatableComponent);
                
                IntPtr animStackPtr = NativeMethods.ExposeScene_GetAnimationStackAtIndex(options.scenePtr, i);

                int animStackNameLen = NativeMethods.ExposeAnimationStack_GetLengthOfName(animStackPtr);
                StringBuilder builder = new StringBuilder(animStackNameLen + 1);
                NativeMethods.ExposeAnimationStack_CopyNameToBuffer(animStackPtr, builder, builder.Capacity);

                if(options.userOptions.Verbose) s_logger.Information($"ImportAnimations.ExposeScene_GetAnimationStackAtIndex.name={builder}");
                // The stack name names both the action and the clip.
                layer.action.name = builder.ToString();

                animation.name = builder.ToString();

                ImportAnimationLayers(options, layer.timeAction, animStackPtr, token);

                // Runs after the curves are added, so the play range reflects the imported keys.
                animation.SetPlayRangeToLayersRange();


            }


            token.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Imports curves only from the stack's first layer, for every node in the scene, into the
        /// given time action. Requires options.animatableComponent to be set by ImportAnimations,
        /// because every curve path is resolved against it.
        /// </summary>
        private static void ImportAnimationLayers(FbxImporterInternalOptions options, TimeAction action, IntPtr animStackPtr, CancellationToken token)
        {
            if(options.userOptions.Verbose) s_logger.Information("ImportAnimationLayers");
            int noLayers = NativeMethods.ExposeAnimationStack_GetNumberOfAnimationLayers(animStackPtr);
            if(options.userOptions.Verbose) s_logger.Information($"ImportAnimationLayers.ExposeAnimationStack_GetNumberOfAnimationLayers={noLayers}");
            
            for (int j = 0; j < noLayers && !token.IsCancellationRequested; j++)
            {
                // NOTE: the treatment of layering is way out of the scope of this prototype, skipping all but
                // the first layer regardless
                if (j > 0)
                { 
                    break;
                }

                IntPtr animLayerPtr = NativeMethods.ExposeAnimationStack_GetAnimationLayerAtIndex(animStackPtr, j);

                int layerNameLen = NativeMethods.ExposeAnimationLayer_GetLengthOfName(animLayerPtr);
                StringBuilder builder = new StringBuilder(layerNameLen + 1);
                NativeMethods.ExposeAnimationLayer_CopyNameToBuffer(animLayerPtr, builder, builder.Capacity);

                if(options.userOptions.Verbose) s_logger.Information($"ImportAnimationLayers.ExposeAnimationStack_GetAnimationLayerAtIndex.name={builder}");


                ForEachNodeInSceneDo(options.scenePtr, (nodePtr) => ImportAnimationCurvesAtNode(options, action, nodePtr, animLayerPtr, token));
            }
            token.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Looks up the node's entity and imports its translation, rotation and scale curves
        /// against the entity's TransformComponent. The map lookup throws if the node was not
        /// imported by ImportNodeHierarchy.
        /// </summary>
        private static void ImportAnimationCurvesAtNode(FbxImporterInternalOptions options, TimeAction action, IntPtr nodePtr, IntPtr animLayerPtr, CancellationToken token)
        {
            ulong id = NativeMethods.ExposeNode_GetUniqueID(nodePtr);

            Entity entity = options.nodeIdToEntityMap[id];

            TransformComponent transformComponent = entity.GetComponent<TransformComponent>();

            if (options.userOptions.Verbose) s_logger.Information("-- Importing curves for node=" + entity.name);

            ImportTranslationCurves(options, action, nodePtr, animLayerPtr, transformComponent, token);
            ImportRotationCurves(options, action, nodePtr, animLayerPtr, transformComponent, token);
            ImportScaleCurves(options, action, nodePtr, animLayerPtr, transformComponent, token);

        }

        /// <summary>
        /// Fetches one curve per axis, with channel 0, 1 and 2 meaning X, Y and Z, and imports each
        /// one that exists. Values are multiplied by unitsScaleFactor so animated positions share
        /// the scale used for static translations.
        /// </summary>
        private static void ImportTranslationCurves(FbxImporterInternalOptions options, TimeAction action, IntPtr nodePtr, IntPtr animLayerPtr, TransformComponent transformComponent, CancellationToken token)
        {
            IntPtr translationCurvePtrX = NativeMethods.ExposeNode_GetLclTranslationCurve(nodePtr, animLayerPtr, 0);
            IntPtr translationCurvePtrY = NativeMethods.ExposeNode_GetLclTranslationCurve(nodePtr, animLayerPtr, 1);
            IntPtr translationCurvePtrZ = NativeMethods.ExposeNode_GetLclTranslationCurve(nodePtr, animLayerPtr, 2);

            if (translationCurvePtrX != IntPtr.Zero)
            {
                ImportCurve(options, action, transformComponent,
                            "localPosition", "X", translationCurvePtrX, 
                            token, valueScale: options.unitsScaleFactor, isPropertyPath: false);
            }
            if (translationCurvePtrY != IntPtr.Zero)
            {
                ImportCurve(options, action, transformComponent,
                            "localPosition", "Y", translationCurvePtrY, 
                            token, valueScale: options.unitsScaleFactor, isPropertyPath: false);
            }
            if (translationCurvePtrZ != IntPtr.Zero)
            {
                ImportCurve(options, action, transformComponent, 
                            "localPosition", "Z", translationCurvePtrZ, 
                            token, valueScale: options.unitsScaleFactor, isPropertyPath: false);
            }
        }

        /// <summary>
        /// Rotation is imported in one of two ways. With _importEulerRotation and all three axis
        /// curves present, raw euler values go into a single vector curve. Otherwise the node's
        /// full local transform is sampled at every key time of any axis and stored as quaternion
        /// keys on "localRotation".
        /// </summary>
        private static void ImportRotationCurves(FbxImporterInternalOptions options, TimeAction action, IntPtr nodePtr, IntPtr animLayerPtr, TransformComponent transformComponent, CancellationToken token)
        {
            IntPtr rotationCurvePtrX = NativeMethods.ExposeNode_GetLclRotationCurve(nodePtr, animLayerPtr, 0);
            IntPtr rotationCurvePtrY = NativeMethods.ExposeNode_GetLclRotationCurve(nodePtr, animLayerPtr, 1);
            IntPtr rotationCurvePtrZ = NativeMethods.ExposeNode_GetLclRotationCurve(nodePtr, animLayerPtr, 2);

            if (options.userOptions._importEulerRotation && rotationCurvePtrX != IntPtr.Zero && rotationCurvePtrY != IntPtr.Zero && rotationCurvePtrZ != IntPtr.Zero)
            {
                ImportCurve3(options, action, transformComponent,
                    "localRotationEuler", "", rotationCurvePtrX, rotationCurvePtrY, rotationCurvePtrZ, 
                    token, valueScale: 1f);
            }
            else
            {
                // Missing curves give empty lists, so a node with only a Z rotation curve still
                // gets a quaternion curve sampled at the Z key times.
                List<(TimeLong, float)> rotationXCurveData = CacheCurveData(rotationCurvePtrX, options.userOptions, token);
                List<(TimeLong, float)> rotationYCurveData = CacheCurveData(rotationCurvePtrY, options.userOptions, token);
                List<(TimeLong, float)> rotationZCurveData = CacheCurveData(rotationCurvePtrZ, options.userOptions, token);

                Quaternion previousFrameRotation = Quaternion.Identity;

                // A node with no rotation keys on any axis gets no rotation curve at all.
                if ((rotationXCurveData.Count > 0) ||
                    (rotationYCurveData.Count > 0) ||
                    (rotationZCurveData.Count > 0))
                {
                    int xIdx = -1, yIdx = -1, zIdx = -1;

                    var curve = new QuaternionCurve(0, CurveKeyType.BEZIER, false, 1);
                    
                    // The path is resolved for the TransformComponent through the
                    // AnimatableComponent created for this stack, and the curve is registered
                    // under the action's target key.
                    var _path = options.animatableComponent.GetPathForAnimationAttributeInComponent(transformComponent, "localRotation").ToString();

                    action.AddFCurve(action.targetReferenceKey, _path, curve);
                    
                    Matrix4x4 trs = new Matrix4x4();
                    double[] buffer = new double[16];

                    while (FindNextTimeStamp(rotationXCurveData, rotationYCurveData, rotationZCurveData, 
                                                ref xIdx, ref yIdx, ref zIdx,
                                                out var timestamp, token) && !token.IsCancellationRequested)
                    {
                        // Evaluates the whole local transform at the merged key time, so each
                        // quaternion reflects all three axes together, including axes that have no
                        // key at that time.
                        NativeMethods.ExposeNode_EvaluateLocalTransformAtTime(nodePtr, timestamp.GetSeconds(), buffer);
                        
                        trs.CreateMatrixFromBuffer(buffer);

                        var success = System.Numerics.Matrix4x4.Decompose(trs, out var scaling, out var rotation, out var translation);

                        // q and -q are the same rotation. If multiplying the previous key by the
                        // conjugate of the current one gives a negative W, the current key is
                        // negated so consecutive keys stay in the same hemisphere. Example:
                        // previous (0,0,0,1) and current (0,0,0,-1) give W = -1, so current
                        // becomes (0,0,0,1). The check is skipped whenever the previous key is
                        // exactly identity, which includes the first key.
                        if (options.userOptions.UseQuaternionJumpCheck && 
                            previousFrameRotation.IsIdentity == false)
                        {
                            var quaternionJumpCheck = Quaternion.Multiply(
                                                        previousFrameRotation, 
                                                        Quaternion.Conjugate(rotation));
                            if (quaternionJumpCheck.W < 0.0f)
                            {
                                rotation = -rotation;
                            }
                        }

                        curve.AddKey(timestamp, rotation);
                        previousFrameRotation = rotation;
                    }

                    if(options.userOptions.Verbose) s_logger.Information($"--- Imported {_path} curve, " +
                    $"#keys={curve.keyCount}. ({rotationXCurveData.Count},{rotationYCurveData.Count},{rotationZCurveData.Count})");
                }
            }

            token.ThrowIfCancellationRequested();
        }

        //Returns false once all the timestamps of the three curves have been consumed
        private static bool FindNextTimeStamp(List<(TimeLong, float)> xCurveData,
                                            List<(TimeLong, float)> yCurveData,
                                            List<(TimeLong, float)> zCurveData,
                                            ref int xIdx, ref int yIdx, ref int zIdx, 
                                            out TimeLong timestamp, CancellationToken token)
        {
            // The indices start at -1 and point at the last consumed key, so idx + 1 is the next
            // candidate. When all three lists are used up, the method returns false and the
            // timestamp is zero.
            if ((xIdx + 1 >= xCurveData.Count) &&
                (yIdx + 1 >= yCurveData.Count) &&
                (zIdx + 1 >= zCurveData.Count))
            {
                timestamp = TimeLong.zero;
                return false;
            }

            // An exhausted list reports maxTime so it never wins the minimum below.
            TimeLong xTimestamp = (xIdx + 1 < xCurveData.Count) ? xCurveData[xIdx + 1].Item1 : TimeLong.maxTime;
            TimeLong yTimestamp = (yIdx + 1 < yCurveData.Count) ? yCurveData[yIdx + 1].Item1 : TimeLong.maxTime;
            TimeLong zTimestamp = (zIdx + 1 < zCurveData.Count) ? zCurveData[zIdx + 1].Item1 : TimeLong.maxTime;

            TimeLong minTimestamp = (yTimestamp < zTimestamp) ? yTimestamp : zTimestamp;

            minTimestamp = (xTimestamp < minTimestamp) ? xTimestamp : minTimestamp;

            // Advances past every entry equal to the minimum, so duplicate times in one list, or
            // the same time in several lists, are returned once. Example: X at [0, 1], Y at [0.5]
            // and Z empty yield 0, then 0.5, then 1, then false.
            while ((xTimestamp == minTimestamp) && !token.IsCancellationRequested)
            {
                ++xIdx;
                xTimestamp = (xIdx + 1 < xCurveData.Count) ? xCurveData[xIdx + 1].Item1 : TimeLong.maxTime;
            }

            while ((yTimestamp == minTimestamp) && !token.IsCancellationRequested)
            {
                ++yIdx;
                yTimestamp = (yIdx + 1 < yCurveData.Count) ? yCurveData[yIdx + 1].Item1 : TimeLong.maxTime;
            }

            while ((zTimestamp == minTimestamp) && !token.IsCancellationRequested)
            {
                ++zIdx;
                zTimestamp = (zIdx + 1 < zCurveData.Count) ? zCurveData[zIdx + 1].Item1 : TimeLong.maxTime;
            }

            timestamp = minTimestamp;

            token.ThrowIfCancellationRequested();

            return true;
        }



        /// <summary>
        /// Linearly interpolates a list of (time, value) pairs sorted by time. An empty list gives
        /// 0. A time before the first key gives the first value, and a time after the last key
        /// gives the last value. Example: keys (0,10) and (100,20) sampled at 50 give 15.
        /// </summary>
        private static float SampleRotationValue(long timestamp, 
                                                List<(long, float)> rotationEulerCurveData, 
                                                CancellationToken token)
        {
            if (rotationEulerCurveData.Count == 0)
            {
                return 0.0f;
            }

            if (timestamp < rotationEulerCurveData[0].Item1)
            {
                return rotationEulerCurveData[0].Item2;
            }

            // The loop stops one short of the last key. An exact hit on the last key falls through
            // to the final return, which yields the same value.
            for (int i = 0; i < rotationEulerCurveData.Count - 1; ++i)
            {
                if (AreLongsEqual(timestamp, rotationEulerCurveData[i].Item1))
                {
                    return rotationEulerCurveData[i].Item2;
                }
                if (timestamp > rotationEulerCurveData[i].Item1 &&
                    timestamp < rotationEulerCurveData[i + 1].Item1)
                {
                    var slerpParam = EntityMathematics.Mathf.InverseLerp(rotationEulerCurveData[i].Item1, rotationEulerCurveData[i + 1].Item1, timestamp);
                    return EntityMathematics.Mathf.Lerp(rotationEulerCurveData[i].Item2, rotationEulerCurveData[i + 1].Item2, slerpParam);
                }
            }

            return rotationEulerCurveData[rotationEulerCurveData.Count - 1].Item2;
        }

        /// <summary>
        /// For integer inputs, a difference below 1e-5 can only be zero. A difference of 0 returns
        /// true and a difference of 1 returns false.
        /// </summary>
        private static bool AreLongsEqual(long v1, long v2)
        {
            return Math.Abs(v1 - v2) < PRECISION;
        }

        /// <summary>
        /// Reads every key of one native curve as (seconds, value), converting milliseconds with a
        /// factor of 0.001, so 1500 ms becomes 1.5 s. A null curve gives an empty list. With
        /// UseCustomRange, the first key past the range end stops reading, which relies on keys
        /// being in time order, and keys before the range are skipped.
        /// </summary>
        private static List<(TimeLong, float)> CacheCurveData(IntPtr curvePtr, FbxImporterOptions userOptions, CancellationToken token)
        {
            List<(TimeLong, float)> res = new List<(TimeLong, float)>();

            if (curvePtr != IntPtr.Zero)
            {
                int noXKeys = NativeMethods.ExposeAnimationCurve_GetNumberOfKeys(curvePtr);

                for (int keyIdx = 0; keyIdx < noXKeys; keyIdx++)
                {
                    IntPtr key = NativeMethods.ExposeAnimationCurve_GetAnimationCurveKeyAtIndex(curvePtr, keyIdx);

                    long timestampInMilliseconds = NativeMethods.ExposeAnimationCurveKey_GetTimeInMilliseconds(key);
                    float value = NativeMethods.ExposeAnimationCurveKey_GetValue(key);

                    TimeLong timestamp = new TimeLong(0.001 * timestampInMilliseconds);

                    if (userOptions.UseCustomRange)
                    {
                        if (timestamp > userOptions.CustomRange.end)
                        {
                            break;
                        }
                        else if (!userOptions.CustomRange.IsInside(timestamp))
                        {
                            continue;
                        }
                    }

                    res.Add((timestamp, value));
                }
            }

            return res;
        }

        /// <summary>
        /// Same per-axis scheme as translation, but values are not multiplied by the unit factor,
        /// because scale has no unit.
        /// </summary>
        private static void ImportScaleCurves(FbxImporterInternalOptions options, TimeAction action, IntPtr nodePtr, IntPtr animLayerPtr, 
                                                TransformComponent transformComponent, CancellationToken token)
        {
            IntPtr scaleCurvePtrX = NativeMethods.ExposeNode_GetLclScaleCurve(nodePtr, animLayerPtr, 0);
            IntPtr scaleCurvePtrY = NativeMethods.ExposeNode_GetLclScaleCurve(nodePtr, animLayerPtr, 1);
            IntPtr scaleCurvePtrZ = NativeMethods.ExposeNode_GetLclScaleCurve(nodePtr, animLayerPtr, 2);

            if (scaleCurvePtrX != IntPtr.Zero)
            {
                ImportCurve(options, action, transformComponent, 
                            "localScale", "X", scaleCurvePtrX, 
                            token, valueScale: 1f, isPropertyPath: false);
            }

            if (scaleCurvePtrY != IntPtr.Zero)
            {
                ImportCurve(options, action, transformComponent, 
                            "localScale", "Y", scaleCurvePtrY, 
                            token, valueScale: 1f, isPropertyPath: false);
            }

            if (scaleCurvePtrZ != IntPtr.Zero)
            {
                ImportCurve(options, action, transformComponent,
                            "localScale", "Z", scaleCurvePtrZ, 
                            token, valueScale: 1f, isPropertyPath: false);
            }
        }

        /// <summary>
        /// Combines three per-axis curves into one Vector3 curve by pairing keys at the same index
        /// and taking each key's time from the X curve. If the key counts differ, it returns before
        /// any curve is added. The curve is removed again when no key was set, for example when
        /// every key lies outside the custom range.
        /// </summary>
        private static void ImportCurve3(FbxImporterInternalOptions options, TimeAction action, 
                                        TransformComponent component, string property, string subProperty,
                                        IntPtr curvePtrX, IntPtr curvePtrY, IntPtr curvePtrZ, CancellationToken token,
                                        float valueScale = 1f)
        {
            int noXKeys = NativeMethods.ExposeAnimationCurve_GetNumberOfKeys(curvePtrX);
            int noYKeys = NativeMethods.ExposeAnimationCurve_GetNumberOfKeys(curvePtrY);
            int noZKeys = NativeMethods.ExposeAnimationCurve_GetNumberOfKeys(curvePtrZ);

            if (noXKeys != noYKeys || noXKeys != noZKeys) return;
            Vector3Curve curveCompound = new Vector3Curve(noXKeys, CurveKeyType.BEZIER, false, 1);

            string _path = options.animatableComponent.GetPathForPropertyInComponent(
                                    component, 
                                    property, 
                                    subProperty).ToString();

            action.AddFCurve(action.targetReferenceKey, _path, curveCompound);

            if (options.userOptions.Verbose) s_logger.Information($"--- Importing {_path} curve, #keys={NativeMethods.ExposeAnimationCurve_GetNumberOfKeys(curvePtrX)}");

            TimeLong timestampAdapter = default;

            for (int keyIdx = 0; keyIdx < noXKeys && !token.IsCancellationRequested; keyIdx++)
            {
                IntPtr keyX = NativeMethods.ExposeAnimationCurve_GetAnimationCurveKeyAtIndex(curvePtrX, keyIdx);
                IntPtr keyY = NativeMethods.ExposeAnimationCurve_GetAnimationCurveKeyAtIndex(curvePtrY, keyIdx);
                IntPtr keyZ = NativeMethods.ExposeAnimationCurve_GetAnimationCurveKeyAtIndex(curvePtrZ, keyIdx);

                Vector3 keyValue = new Vector3
                {
                    X = NativeMethods.ExposeAnimationCurveKey_GetValue(keyX),
                    Y = NativeMethods.ExposeAnimationCurveKey_GetValue(keyY),
                    Z = NativeMethods.ExposeAnimationCurveKey_GetValue(keyZ)
                };

                // The X key's time is used for all three components. This assumes keys with the
                // same index share a time across the three curves.
                long valueTimestamp = NativeMethods.ExposeAnimationCurveKey_GetTimeInMilliseconds(keyX);
                timestampAdapter.SetMilliseconds(valueTimestamp);

                // Keys past the range end stop the loop, and keys before the range start are
                // skipped without setting their slot.
                if (options.userOptions.UseCustomRange)
                {
                    if (timestampAdapter > options.userOptions.CustomRange.end)
                    {
                        break;
                    }
                    else if (!options.userOptions.CustomRange.IsInside(timestampAdapter))
                    {
                        continue;
                    }
                }

                curveCompound.SetKey(keyIdx, timestampAdapter, keyValue * valueScale);
            }

            token.ThrowIfCancellationRequested();
            if (curveCompound.keyCount == 0)
                action.RemoveFCurve(action.targetReferenceKey, _path);
        }

        /// <summary>
        /// Builds a FloatCurve with one slot per native key and registers it under a path from
        /// either the property resolver or the animation-attribute resolver, as chosen by
        /// isPropertyPath. Keys are read either in bulk into reusable buffers or one at a time;
        /// only the per-key path applies the custom range and polls cancellation per key. Empty
        /// curves are removed at the end.
        /// </summary>
        private static void ImportCurve(FbxImporterInternalOptions options, TimeAction action, TransformComponent component, string property, string subProperty, IntPtr curvePtr, 
            CancellationToken token, float valueScale = 1.0f, bool isPropertyPath = false)
        {
            int noKeys = NativeMethods.ExposeAnimationCurve_GetNumberOfKeys(curvePtr);
            FloatCurve curve = new FloatCurve(noKeys, CurveKeyType.BEZIER, TimeLong.zero, 100.0, false, 4);

            string propertyPath = isPropertyPath ? 
                    options.animatableComponent.GetPathForPropertyInComponent(component, 
                            property, 
                            subProperty).ToString() :
                    options.animatableComponent.GetPathForAnimationAttributeInComponent(component,
                            property, 
                            subProperty).ToString();

            action.AddFCurve(action.targetReferenceKey, propertyPath, curve);

            if (options.userOptions.Verbose) s_logger.Information($"--- Importing {propertyPath} curve, #keys={NativeMethods.ExposeAnimationCurve_GetNumberOfKeys(curvePtr)}");

            // The bulk path copies all key times, values and interpolation flags with one native
            // call. It does not apply UseCustomRange.
            if (options.userOptions._useCurveBuffer)
            {

                // The buffers live on userOptions and are shared across curves. They grow when a
                // curve needs more room and never shrink: with length 8, a 5-key curve reuses
                // them, while a 12-key curve reallocates all three arrays to 12.
                if (options.userOptions._timeMSBuffer == null || options.userOptions._timeMSBuffer.Length < noKeys)
                {
                    options.userOptions._timeMSBuffer = new long[noKeys];
                    options.userOptions._valueBuffer = new float[noKeys];
                    options.userOptions._interpolatedBuffer = new sbyte[noKeys];
                }


                NativeMethods.ExposeAnimationCurve_CopyKeyDataToBuffer(curvePtr, options.userOptions._timeMSBuffer, options.userOptions._valueBuffer, options.userOptions._interpolatedBuffer);

                TimeLong timestamp = default;
                // Only the first noKeys entries are read, so values left in the shared buffers
                // from a longer earlier curve are never used.
                for (int i = 0; i < noKeys; i++)
                {
                    timestamp.SetMilliseconds(options.userOptions._timeMSBuffer[i]);
                    curve.SetKey(i, timestamp, valueScale * options.userOptions._valueBuffer[i]);
                }
            }
            else
            {

                TimeLong timestampAdapter = default;
                for (int keyIdx = 0; keyIdx < noKeys && !token.IsCancellationRequested; keyIdx++)
                {
                    IntPtr key = NativeMethods.ExposeAnimationCurve_GetAnimationCurveKeyAtIndex(curvePtr, keyIdx);
                    long valueTimestamp = NativeMethods.ExposeAnimationCurveKey_GetTimeInMilliseconds(key);
                    timestampAdapter.SetMilliseconds(valueTimestamp);

                    float value = NativeMethods.ExposeAnimationCurveKey_GetValue(key);



                    if (options.userOptions.UseCustomRange)
                    {
                        if (timestampAdapter > options.userOptions.CustomRange.end)
                        {
                            // The index of the first key past the range end is passed to TrimEnd
                            // before the loop stops. Slots from that index on receive no key from
                            // this curve.
                            curve.TrimEnd(keyIdx);
                            break;
                        }
                        else if (!options.userOptions.CustomRange.IsInside(timestampAdapter))
                        {
                            continue;
                        }
                    }


                    curve.SetKey(keyIdx, timestampAdapter, valueScale * value);
                }
            }

            token.ThrowIfCancellationRequested();
            // Drops curves that received no keys, for example when every key lies before the
            // custom range start. The action then keeps no empty curves.
            if (curve.IsEmpty())
                action.RemoveFCurve(action.targetReferenceKey, propertyPath);
        }
        #region IMPORT_MESH
        /// <summary>
        /// Visits every node and imports the mesh of each node that has one.
        /// </summary>
        private static void ImportMesh(FbxImporterInternalOptions options, CancellationToken token)
        {
            if(options.userOptions.Verbose) s_logger.Information("-importMesh");

            ForEachNodeInSceneDo(options.scenePtr, (nodePtr) => TryImportMeshAtNode(options, nodePtr, token));
        }

        /// <summary>
        /// Imports the mesh attached to this node, if there is one, onto the node's entity. The uv
        /// and normals arrays start empty so that stages which skip still leave arrays behind. The
        /// mesh is triangulated first because the normal and UV code assumes three vertices per
        /// polygon. Geometry must come before skin and blendshapes, which index the vertices, and
        /// normals before blendshapes, which compare against them. The geometric transform runs
        /// last because it rewrites vertices, normals and blendshape shapes.
        /// </summary>
        private static void TryImportMeshAtNode(FbxImporterInternalOptions options, IntPtr node, CancellationToken token)
        {
            IntPtr meshPtr = NativeMethods.ExposeNode_GetMesh(node);

            if (meshPtr != IntPtr.Zero)
            {
                var name = GetNameOfNode(node);

                if(options.userOptions.Verbose) s_logger.Information("- - found mesh at node = " + name);
                
                ulong nodeId = NativeMethods.ExposeNode_GetUniqueID(node);

                Entity entity = options.nodeIdToEntityMap[nodeId];

                MeshComponent meshComponent = entity.AddComponent<MeshComponent>();

                meshComponent.uv = Array.Empty<Vector2>();
                meshComponent.normals = Array.Empty<Vector3>();

                // Triangulation changes polygon counts in the native mesh, so every count read
                // after this line refers to triangles.
                NativeMethods.ExposeMesh_Triangulate(meshPtr, options.scenePtr);
                // The returned array holds the triangle's control-point indices, three per
                // triangle. It is the triangleMappingInformation passed to the UV and blendshape
                // stages.
                int[] triangleMappingInformation = ImportMeshGeometry(options, meshPtr, meshComponent, token);


                ImportMeshSmoothingGroups(options, meshPtr, meshComponent, token, options.userOptions._forceSmoothingGroups);
                ImportMeshNormals(options, meshPtr, meshComponent, token);

                ImportMeshSkin(options, node, meshPtr, meshComponent, token);
                ImportUvs(options, meshPtr, meshComponent, triangleMappingInformation, token);

                ImportBlendShapes(options, meshPtr, meshComponent, triangleMappingInformation, token);


                if (options.userOptions.ImportMaterials)
                {
                    ImportMaterials(options, meshPtr, node, meshComponent, triangleMappingInformation, token);
                }

                ApplyGeometricTransformationForMeshIfUserSelected(options, node, meshComponent, token);
            }
        }

        /// <summary>
        /// Stores one smoothing-group value per polygon. A mesh without smoothing groups gets them
        /// generated only when forceSmoothingGroups is set, and otherwise keeps whatever
        /// smoothingGroups already holds. Mapping eNone stops here, and edge-mapped groups are
        /// regenerated before the per-polygon values are read.
        /// </summary>
        private static void ImportMeshSmoothingGroups(FbxImporterInternalOptions options, IntPtr meshPtr, MeshComponent meshComponent, CancellationToken token, bool forceSmoothingGroups = false)
        {
            token.ThrowIfCancellationRequested();
            if (!NativeMethods.ExposeMesh_HasSmoothingGroups(meshPtr))
            {
                if (forceSmoothingGroups)
                {
                    NativeMethods.ExposeMesh_GenerateSmoothingGroups(meshPtr, options.scenePtr);
                }
                else
                {
                    return;
                }
            }

            FbxLayerElement_EMappingMode mappingMode =
                (FbxLayerElement_EMappingMode)NativeMethods.ExposeMesh_GetSmoothingGroupMapping(meshPtr);

            if (mappingMode == FbxLayerElement_EMappingMode.eNone)
            {
                return;
            }

            if (mappingMode == FbxLayerElement_EMappingMode.eByEdge)
            {
                NativeMethods.ExposeMesh_GenerateSmoothingGroups(meshPtr, options.scenePtr);
            }

            int noPolygons = NativeMethods.ExposeMesh_GetNumberOfPolygons(meshPtr);
            // Sized by the polygon count read after triangulation, so there is one entry per
            // triangle.
            meshComponent.smoothingGroups = new int[noPolygons];

            for (int i = 0; i < noPolygons && !token.IsCancellationRequested; i++)
            {
                meshComponent.smoothingGroups[i] = NativeMethods.ExposeMesh_GetSmoothingGroupByPolygon(meshPtr, i);
            }

            token.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Copies control points into scaled vertices and the polygon-vertex index list into
        /// triangles, and returns that index list. An empty mesh returns an empty array and leaves
        /// vertices and triangles as they were.
        /// </summary>
        private static int[] ImportMeshGeometry(FbxImporterInternalOptions options, IntPtr meshPtr, MeshComponent meshComponent, CancellationToken token)
        {
            int noControlPoints = NativeMethods.ExposeMesh_GetNumberOfControlPoints(meshPtr);
            int noPolygons = NativeMethods.ExposeMesh_GetNumberOfPolygons(meshPtr);
            int noPolygonsVertices = NativeMethods.ExposeMesh_GetNumberOfPolygonsVertices(meshPtr);

            if (noControlPoints > 0 && noPolygons > 0 && !token.IsCancellationRequested)
            {
                double[] vertexBuffer = new double[noControlPoints * 4];
                // Sized to the polygon-vertex count. After triangulation that count is three times
                // the triangle count.
                int[] triangleDataBuffer = new int[noPolygonsVertices];

                NativeMethods.ExposeMesh_CopyMeshInformationToBuffers(meshPtr, vertexBuffer, null, triangleDataBuffer);

                Vector3[] vertices = new Vector3[noControlPoints];
                for (int i = 0; i < noControlPoints; i++)
                {
                    // The stride is four doubles per control point. For example, vertex 3 is read
                    // from slots 12, 13 and 14, each multiplied by unitsScaleFactor.
                    vertices[i] = ReadFloatVectorFromBuffer(vertexBuffer, i * 4, scale: options.unitsScaleFactor);
                }

                meshComponent.vertices = vertices;
                meshComponent.triangles = triangleDataBuffer;

                return triangleDataBuffer;
            }
            else
            {
                token.ThrowIfCancellationRequested();
                return Array.Empty<int>();
            }
        }

        /// <summary>
        /// Copies normals and reference indices from the native mesh and dispatches on mapping
        /// mode. A mesh without normals has them generated natively first. Mapping modes other than
        /// by-control-point and by-polygon-vertex are logged, and normals stay as the empty array
        /// set in TryImportMeshAtNode.
        /// </summary>
        private static void ImportMeshNormals(FbxImporterInternalOptions options, IntPtr meshPtr, MeshComponent meshComponent, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            int noNormals = NativeMethods.ExposeMesh_GetNumberOfNormals(meshPtr);

            if (noNormals == 0)
            {
                if(options.userOptions.Verbose) s_logger.Warning("Imported mesh includes no normals");
                NativeMethods.ExposeMesh_GenerateNormals(meshPtr);
                noNormals = NativeMethods.ExposeMesh_GetNumberOfNormals(meshPtr);
            }

            if (noNormals > 0)
            {
                FbxLayerElement_EMappingMode mappingMode =
                    (FbxLayerElement_EMappingMode)NativeMethods.ExposeMesh_GetNormalMappingMode(meshPtr);

                int noControlPoints = NativeMethods.ExposeMesh_GetNumberOfControlPoints(meshPtr);

                int noNormalReferences = NativeMethods.ExposeMesh_GetNumberOfNormalReferences(meshPtr);

                FbxLayerElement_EReferenceMode referenceMode =
                    (FbxLayerElement_EReferenceMode)NativeMethods.ExposeMesh_GetNormalReferenceMode(meshPtr);

                // Four doubles per normal, matching the stride that ReadFloatVectorFromBuffer is
                // called with in the mapping helpers.
                double[] normalsBuffer = new double[noNormals * 4];
                int[] referenceBuffer = new int[noNormalReferences];
                NativeMethods.ExposeMesh_CopyNormalsToBuffer(meshPtr, normalsBuffer, referenceBuffer);


                switch (mappingMode)
                {
                    case FbxLayerElement_EMappingMode.eByControlPoint:
                        ImportMeshNormalsByControlPoint(options, meshPtr, meshComponent, noControlPoints, normalsBuffer,
                            referenceBuffer, referenceMode, token);
                        break;
                    case FbxLayerElement_EMappingMode.eByPolygonVertex:
                        ImportMeshNormalsByPolygonVertex(options, meshPtr, meshComponent, normalsBuffer, referenceBuffer, referenceMode,
                            token);
                        break;
                    default:
                        //Unsupported
                        s_logger.Error($"Unsupported mapping mode, normals not imported: {mappingMode}");
                        break;
                }
            }
        }


        /// <summary>
        /// Produces one normal per control point. eDirect reads normal i. Any other reference mode
        /// looks the index up in referenceBuffer, and a missing entry counts as -1. Out-of-range
        /// indices are logged and leave the zero vector in that slot.
        /// </summary>
        private static void ImportMeshNormalsByControlPoint(FbxImporterInternalOptions options, IntPtr meshPtr, MeshComponent meshComponent,
            int noControlPoints, double[] normalsBuffer, int[] referenceBuffer,
            FbxLayerElement_EReferenceMode referenceMode, CancellationToken token)
        {
            Vector3[] normals = new Vector3[noControlPoints];

            bool isDirect = referenceMode == FbxLayerElement_EReferenceMode.eDirect;

            for (int i = 0; i < noControlPoints && !token.IsCancellationRequested; i++)
            {
                int idx = isDirect ? i : (i < referenceBuffer.Length ? referenceBuffer[i] : -1);
                // Dividing the buffer length by four gives the number of normals. For example, a
                // 40-entry buffer holds 10 normals, so indices 0 to 9 are accepted.
                if (idx < 0 || idx >= normalsBuffer.Length / 4)
                {
                    s_logger.Error($"invalid normal index detected at {i}");
                    continue;
                }
                normals[i] = ReadFloatVectorFromBuffer(normalsBuffer, idx * 4);
            }
            token.ThrowIfCancellationRequested();
            meshComponent.normals = normals;
        }

        /// <summary>
        /// Produces one normal per triangle corner, in the same order as the triangle index array,
        /// assuming three vertices per polygon after triangulation. For example, triangle 2, corner
        /// 1 is pIndex 7. Invalid indices are logged and leave a zero normal.
        /// </summary>
        private static void ImportMeshNormalsByPolygonVertex(FbxImporterInternalOptions options, IntPtr meshPtr, MeshComponent meshComponent,
            double[] normalsBuffer, int[] referenceBuffer,
            FbxLayerElement_EReferenceMode referenceMode, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            int noPolygons = NativeMethods.ExposeMesh_GetNumberOfPolygons(meshPtr);

            bool isDirect = referenceMode == FbxLayerElement_EReferenceMode.eDirect;

            Vector3[] normals = new Vector3[noPolygons * 3];

            int pIndex = 0;

            for (int pi = 0; pi < noPolygons && !token.IsCancellationRequested; pi++)
            {
                for (int v = 0; v < 3 && !token.IsCancellationRequested; v++)
                {
                    int idx = isDirect ? pIndex : (pIndex < referenceBuffer.Length ? referenceBuffer[pIndex] : -1);

                    if (idx >= 0 && idx < normalsBuffer.Length / 4)
                        normals[pIndex] = ReadFloatVectorFromBuffer(normalsBuffer, idx * 4);
                    else
                        s_logger.Error($"invalid normal index detected at {pIndex}");

                    pIndex++;
                }
            }

            token.ThrowIfCancellationRequested();
            meshComponent.normals = normals;
        }

        /// <summary>
        /// Fills uv, uv2, uv3 and uv4 in order from the mesh's UV sets and stops after maxUVs sets
        /// have been assigned. Null set handles are skipped, so the assigned slots have no gaps.
        /// </summary>
        private static void ImportUvs(FbxImporterInternalOptions options, IntPtr meshPtr, MeshComponent meshComponent, int[] triangleMappingInformation, 
            CancellationToken token, int maxUVs = 4)
        {
            token.ThrowIfCancellationRequested();
            int currentUvSet = 0;

            if (options.userOptions.Verbose)
            {
                s_logger.Information($"Polygon Group Count {NativeMethods.ExposeMesh_GetElementPolygonGroupCount(meshPtr)}");
            }


            IntPtr validUVChannel1 = IntPtr.Zero;
            IntPtr uv1Element = IntPtr.Zero;

            int noControlPoints = NativeMethods.ExposeMesh_GetNumberOfControlPoints(meshPtr);

            int noUVSets = NativeMethods.ExposeMesh_GetUvSetCount(meshPtr);

            for (int uvSetIdx = 0; uvSetIdx < noUVSets && !token.IsCancellationRequested; uvSetIdx++)
            {
                IntPtr geometryElementUV = NativeMethods.ExposeMesh_GetGeometryElementUV(meshPtr, uvSetIdx);

                if (geometryElementUV == IntPtr.Zero)
                {
                    continue;
                }

                if (validUVChannel1 == IntPtr.Zero)
                {
                    uv1Element = geometryElementUV;
                }

                // currentUvSet counts only non-null sets. For example, if set 0 is null and sets 1
                // and 2 exist, they land in uv and uv2.
                switch (currentUvSet)
                {
                    case 0:
                        meshComponent.uv = ProcessUvSet(options, meshComponent, 
                                                        meshPtr, geometryElementUV, 
                                                        noControlPoints, triangleMappingInformation, token);
                        break;
                    case 1:
                        meshComponent.uv2 = ProcessUvSet(options, meshComponent, 
                                                        meshPtr, geometryElementUV, 
                                                        noControlPoints, triangleMappingInformation, token);
                        break;
                    case 2:
                        meshComponent.uv3 = ProcessUvSet(options, meshComponent, 
                                                        meshPtr, geometryElementUV, 
                                                        noControlPoints, triangleMappingInformation, token);
                        break;
                    case 3:
                        meshComponent.uv4 = ProcessUvSet(options, meshComponent, 
                                                        meshPtr, geometryElementUV, 
                                                        noControlPoints, triangleMappingInformation, token);
                        break;
                }
                
                currentUvSet++;
                if (currentUvSet == maxUVs)
                {
                    break;
                }
            }

            token.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Converts one UV set according to its mapping mode. Returns null when the set has no UVs
        /// or uses another mapping mode, so a mesh's uv can become null even though
        /// TryImportMeshAtNode set it to an empty array.
        /// </summary>
        private static Vector2[] ProcessUvSet(FbxImporterInternalOptions options, MeshComponent meshComponent, IntPtr meshPtr, IntPtr gElement, 
            int vertexCount, 
            int[] triangleMappingInformation, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();

            FbxLayerElement_EReferenceMode referenceMode = (FbxLayerElement_EReferenceMode)NativeMethods.ExposeGeometryElementUV_GetReferenceMode(gElement);

            FbxLayerElement_EMappingMode mappingMode = (FbxLayerElement_EMappingMode)NativeMethods.ExposeFbxLayerElementUV_GetMappingMode(gElement);

            bool isDirect = referenceMode == FbxLayerElement_EReferenceMode.eDirect;


            int noUVs = NativeMethods.ExposeFbxLayerElementUV_GetDirectArrayLength(gElement);

            if (noUVs == 0)
            {
                return null;
            }

            switch (mappingMode)
            {
                case FbxLayerElement_EMappingMode.eByControlPoint:
                    return ProcessUvsByControlPoint(options, meshPtr, gElement, referenceMode, vertexCount, triangleMappingInformation, token);
                case FbxLayerElement_EMappingMode.eByPolygonVertex:
                    return ProcessUvsByPolygonVertex(options, meshPtr, gElement, referenceMode, 
                        meshComponent, triangleMappingInformation.Length, token);
            }

            if (options.userOptions.Verbose)
            {
                s_logger.Information("mapping mode makes no sense for uvs");
            }

            return null;
        }

        /// <summary>
        /// Produces one UV per control point by walking every polygon vertex and writing the UV to
        /// that vertex's control point. A control point shared by several polygons keeps the last
        /// value written. Reference modes other than eDirect and eIndexToDirect leave zero UVs.
        /// </summary>
        private static Vector2[] ProcessUvsByControlPoint(FbxImporterInternalOptions options, IntPtr meshPtr, IntPtr gElementUv, 
                                    FbxLayerElement_EReferenceMode refferenceMode, int vertexCount, 
                                    int[] triangleMappingInformation, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            Vector2[] data = new Vector2[vertexCount];

            int noPolygons = NativeMethods.ExposeMesh_GetNumberOfPolygons(meshPtr);

            for (int p = 0; p < noPolygons && !token.IsCancellationRequested; p++)
            {
                int noPolygonVertices = NativeMethods.ExposeMesh_GetPolygonSize(meshPtr, p);

                for (int v = 0; v < noPolygonVertices && !token.IsCancellationRequested; v++)
                {
                    Vector2 uv = Vector2.Zero;
                    int index = NativeMethods.ExposeMesh_GetPolygonVertex(meshPtr, p, v);

                    // Polygon-vertex indices outside the control-point range are logged and
                    // skipped, so the array is never written out of bounds.
                    if (index < 0 || index >= data.Length)
                    {
                        s_logger.Error($"invalid polygon vertex index detected at {index}");
                        continue;
                    }

                    switch (refferenceMode)
                    {
                        case FbxLayerElement_EReferenceMode.eDirect:
                            {
                                uv = ExtractUvValue(gElementUv, index);
                            }
                            break;
                        case FbxLayerElement_EReferenceMode.eIndexToDirect:
                            {
                                int id = NativeMethods.ExposeFbxLayerElementUV_GetIndexArrayAt(gElementUv, index);
                                uv = ExtractUvValue(gElementUv, id);
                            }
                            break;
                    }

                    data[index] = uv;
                }
            }

            token.ThrowIfCancellationRequested();

            return data;
        }

        /// <summary>
        /// Produces one UV per polygon vertex, indexed by the running counter pIndex in the same
        /// order as the triangle array. The array is sized for three vertices per polygon, as
        /// triangulation gives. eDirect reads entry pIndex, and eIndexToDirect reads the entry
        /// named by the texture UV index.
        /// </summary>
        private static Vector2[] ProcessUvsByPolygonVertex(FbxImporterInternalOptions options, IntPtr meshPtr, IntPtr gElementUv, 
                                    FbxLayerElement_EReferenceMode refferenceMode,
                                    MeshComponent meshComponent, 
                                    int vertexCount, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            int noPolygons = NativeMethods.ExposeMesh_GetNumberOfPolygons(meshPtr);

            Vector2[] data = new Vector2[noPolygons * 3];

            int pIndex = 0;

            for (int p = 0; p < noPolygons && !token.IsCancellationRequested; p++)
            {
                int noPolygonVertices = NativeMethods.ExposeMesh_GetPolygonSize(meshPtr, p);

                for (int v = 0; v < noPolygonVertices && !token.IsCancellationRequested; v++)
                {
                    Vector2 uv = Vector2.Zero;

                    int index = NativeMethods.ExposeMesh_GetTextureUVIndex(meshPtr, p, v);
                    switch (refferenceMode)
                    {
                        case FbxLayerElement_EReferenceMode.eDirect:
                            {
                                uv = ExtractUvValue(gElementUv, pIndex);
                                break;
                            }
                        case FbxLayerElement_EReferenceMode.eIndexToDirect:
                            {
                                
                                uv = ExtractUvValue(gElementUv, index);
                                break;
                            }
                    }

                    data[pIndex] = uv;
                    pIndex++;
                }
            }

            token.ThrowIfCancellationRequested();
            return data;
        }

        /// <summary>
        /// Reads one UV from the set's direct array. Indices outside that array, and NaN
        /// components, are logged and give (0,0), so a malformed set cannot stop the import.
        /// </summary>
        private static Vector2 ExtractUvValue(IntPtr uvElement, int index)
        {
            float[] buffer = new float[2];

            int noUVs = NativeMethods.ExposeFbxLayerElementUV_GetDirectArrayLength(uvElement);
            if (index < 0 || index >= noUVs)
            {
                s_logger.Error($"invalid uv index detected at {index}");
                return Vector2.Zero;
            }

            NativeMethods.ExposeGeometryElementUV_GetDirectArrayAt(uvElement, index, buffer);

            if (float.IsNaN(buffer[0]) || float.IsNaN(buffer[1]))
            {
                s_logger.Error($"invalid uv detected at {index}");
                buffer[0] = 0f; buffer[1] = 0f;
            }

            return new Vector2(buffer[0], buffer[1]);
        }

        /// <summary>
        /// Returns the bind-pose snapshot for a skinned mesh, or null when skin 0 has no clusters.
        /// A stored pose is used when the scene reports it as a valid bind pose relative to the
        /// node above the mesh's root bone. Otherwise a pose is built from the cluster matrices. It
        /// must run after rootBone is set; First throws when no entity in the map matches
        /// rootBone's parent.
        /// </summary>
        private static NodeMatrixPose ImportMeshBindPose(FbxImporterInternalOptions options, 
                                                        IntPtr nodePtr, IntPtr meshPtr, MeshComponent meshComponent,
                                                        CancellationToken token)
        {
            const int skinIdx = 0;

            int noClusters = NativeMethods.ExposeMesh_GetNumberOfClusters(meshPtr, skinIdx);

            if (noClusters == 0)
                return null;

            IntPtr scene = options.scenePtr;

            ulong nodeId = NativeMethods.ExposeNode_GetUniqueID(nodePtr);

            // A negative index means no pose was found for this mesh node.
            int poseIdx = NativeMethods.ExposeScene_FindBindPoseForMesh(scene, nodeId, 0);

            bool hasBindPose = poseIdx >= 0 && NativeMethods.ExposeScene_IsPoseBindPose(scene, poseIdx);

            ulong poseNodeId = options.nodeIdToEntityMap.First(x => x.Value == meshComponent.rootBone.parent.entity).Key;

            bool isValidBindPose = hasBindPose && NativeMethods.ExposeScene_IsPoseValidBindPose(scene, poseIdx, poseNodeId);

            if (isValidBindPose)
            {
                int noPoseNodes = NativeMethods.ExposeScene_GetNumberOfNodesInPose(scene, poseIdx);

                double[] buffer = new double[16];
                Matrix4x4 transformMatrix = new Matrix4x4();

                var pose = new NodeMatrixPose(meshComponent.entity.name, noPoseNodes);
                for (int i = 0; i < noPoseNodes; i++)
                {
                    ulong poseNodeIdIterator = NativeMethods.ExposeScene_CopyMatrixOfPoseNode(scene, poseIdx, i, buffer);
                    // Each pose entry carries the node id its matrix belongs to, so entities are
                    // looked up by that id and not by position.
                    transformMatrix.Unflatten(buffer);

                    Entity entity = options.nodeIdToEntityMap[poseNodeIdIterator];

                    pose.SetNode(i, entity, transformMatrix);
                }

                return pose;
            }

            // A bind pose that exists but fails validation is logged together with the native
            // status message before the computed pose is used instead.
            if (hasBindPose && !isValidBindPose)
            {
                s_logger.Warning($"A bind pose was found for {meshComponent.entity.name}, but it is not considered valid by the FBX SDK. " +
                    $"Will try to automatically recover.");
                IntPtr status = NativeMethods.ExposeScene_GetIsPoseValidBindPoseStatus(scene, poseIdx, poseNodeId);
                int statusSize = NativeMethods.ExposeStatus_GetMessageSize(status);
                if (statusSize > 0)
                {
                    StringBuilder stringBuilder = new StringBuilder(statusSize);
                    NativeMethods.ExposeStatus_GetMessage(status, stringBuilder, statusSize);
                    s_logger.Warning(stringBuilder.ToString());
                }
            }

            // One slot per cluster bone plus one for the mesh. For example, 3 clusters fill slots
            // 0 to 2 with bone link matrices, and slot 3 receives the mesh's cluster transform.
            NodeMatrixPose computedPose = new NodeMatrixPose(meshComponent.entity.name, noClusters + 1);

            double[] clusterTransformLinkMatrixBuffer = new double[16];
            for (int i = 0; i < noClusters; i++)
            {
                IntPtr linkBoneNodePtr = NativeMethods.ExposeMesh_GetClusterLink(meshPtr, skinIdx, i);
                ulong boneNodeId = NativeMethods.ExposeNode_GetUniqueID(linkBoneNodePtr);
                Entity boneEntity = options.nodeIdToEntityMap[boneNodeId];

                NativeMethods.ExposeMesh_GetClusterTransformLinkMatrix(meshPtr, skinIdx, i, clusterTransformLinkMatrixBuffer);

                Matrix4x4 clusterTransformLinkMatrix = new Matrix4x4();
                clusterTransformLinkMatrix.CreateMatrixFromBuffer(clusterTransformLinkMatrixBuffer);

                computedPose.SetNode(i, boneEntity, clusterTransformLinkMatrix);
            }

            Matrix4x4 clusterTransformMatrix = new Matrix4x4();
            // The mesh transform is read from cluster 0 only, and the buffer used for link
            // matrices is reused for it.
            NativeMethods.ExposeMesh_GetClusterTransformMatrix(meshPtr, skinIdx, 0, clusterTransformLinkMatrixBuffer);
            clusterTransformMatrix.CreateMatrixFromBuffer(clusterTransformLinkMatrixBuffer);

            computedPose.SetNode(noClusters, meshComponent.entity, clusterTransformMatrix);

            return computedPose;
        }

        /// <summary>
        /// Imports the first skin deformer, turning each non-additive cluster into a bone, a
        /// bind-pose matrix and per-control-point weights, then assigns bones, rootBone, bindPoses,
        /// the bind-pose snapshot and per-vertex weights. Additive clusters are skipped before
        /// anything is appended, so bones and bindPoses stay aligned index for index.
        /// </summary>
        private static void ImportMeshSkin(FbxImporterInternalOptions options,
                                            IntPtr nodePtr, IntPtr meshPtr, 
                                            MeshComponent meshComponent, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            int noSkins = NativeMethods.ExposeMesh_GetNumberOfSkinDerformers(meshPtr);

            if(options.userOptions.Verbose) s_logger.Information($"- - noSkins={noSkins}");

            if (noSkins == 0)
                return;

            if (noSkins > 1)
            {
                s_logger.Warning($"{meshComponent.entity.name} contains {noSkins} skins, only the first will be imported.");
            }

            int skinIdx = 0;
            List<TransformComponent> linkEntityTransforms = new List<TransformComponent>();
            // Keyed by control-point index. Each entry lists every (bone entity, weight) pair that
            // influences that point, across all clusters.
            Dictionary<int, List<Tuple<Entity, float>>> weightEntityDictionary = new Dictionary<int, List<Tuple<Entity, float>>>();
            List<Matrix4x4> bindPosesList = new List<Matrix4x4>();
            List<int> linkageTypes = new List<int>();

            int noClusters = NativeMethods.ExposeMesh_GetNumberOfClusters(meshPtr, skinIdx);

            if(options.userOptions.Verbose) s_logger.Information($"- - [{skinIdx}] noClusters={noClusters}");

            for (int i = 0; i < noClusters && !token.IsCancellationRequested; i++)
            {
                int noWeights = NativeMethods.ExposeMesh_GetNumberOfWeights(meshPtr, skinIdx, i);

                if (options.userOptions.Verbose) s_logger.Information($"- - [{skinIdx}][{i}] noWeights={noWeights}");

                FbxCluster_ELinkMode linkMode = (FbxCluster_ELinkMode)NativeMethods.ExposeMesh_GetClusterLinkMode(meshPtr, skinIdx, i);
                if (linkMode == FbxCluster_ELinkMode.eAdditive)
                {
                    if(options.userOptions.Verbose) s_logger.Error("Unsupported FbxCluster LinkMode. Skipping cluster.");
                    continue;
                }
                linkageTypes.Add((int)linkMode);

                IntPtr clusterLinkPtr = NativeMethods.ExposeMesh_GetClusterLink(meshPtr, skinIdx, i);

                ulong ownerNodeId = NativeMethods.ExposeNode_GetUniqueID(clusterLinkPtr);
                Entity ownerNodeEntity = options.nodeIdToEntityMap[ownerNodeId];
                // The bone's position in this list becomes the bone index written into the vertex
                // weights below.
                linkEntityTransforms.Add(ownerNodeEntity.transform);

                if (noWeights > 0)
                {
                    int[] cpIndexBuffer = new int[noWeights];
                    double[] weightDataBuffer = new double[noWeights];

                    NativeMethods.ExposeMesh_CopyClusterWeights(meshPtr, skinIdx, i, cpIndexBuffer, weightDataBuffer);

                    for (int j = 0; j < noWeights && !token.IsCancellationRequested; j++)
                    {
                        int cpIndex = cpIndexBuffer[j];

                        // A control point listed by several clusters collects one entry per
                        // cluster.
                        if (weightEntityDictionary.TryGetValue(cpIndex, out var value))
                        {
                            value.Add(new Tuple<Entity, float>(ownerNodeEntity, (float)weightDataBuffer[j]));
                        }
                        else
                        {
                            weightEntityDictionary.Add(cpIndex, new List<Tuple<Entity, float>>()
                            {
                                new Tuple<Entity, float>(ownerNodeEntity,(float)weightDataBuffer[j])
                            });
                        }
                    }
                }

                token.ThrowIfCancellationRequested();
                // Appended only for clusters that reached this point, keeping bindPoses in step
                // with linkEntityTransforms.
                bindPosesList.Add(GetSkinBindPose(options, meshPtr, skinIdx, i, token));
            }

            token.ThrowIfCancellationRequested();
            meshComponent.bones = linkEntityTransforms.ToArray();
            // The root bone is the shallowest bone in the entity hierarchy. ImportMeshBindPose
            // needs it set first.
            meshComponent.rootBone = GetRootBoneOfSkinBones(meshComponent.bones, token);
            meshComponent.bindPoses = bindPosesList.ToArray();


            NodeMatrixPose p = ImportMeshBindPose(options, nodePtr, meshPtr, meshComponent, token);
            meshComponent.BindPoseSnapshot = p;

            // One entry per vertex. Vertices that no cluster references keep the default entry.
            BoneWeight1[] boneWeights = new BoneWeight1[meshComponent.vertices.Length];
            for (int i = 0; i < meshComponent.vertices.Length && !token.IsCancellationRequested; i++)
            {
                if (weightEntityDictionary.TryGetValue(i, out var res))
                {
                    // Sorts each vertex's influences by weight, largest first. For example,
                    // weights 0.2, 0.7 and 0.1 become 0.7, 0.2 and 0.1.
                    res.Sort((x, y) => x.Item2 < y.Item2 ? 1 : (x.Item2 > y.Item2 ? -1 : 0));

                    // Maps each bone entity back to its position in the bones array. IndexOf
                    // returns the first match if the same transform appears twice.
                    boneWeights[i].indices = res.ConvertAll((x) => linkEntityTransforms.IndexOf(x.Item1.transform)).ToArray();

                    boneWeights[i].weights = res.ConvertAll((x) => x.Item2).ToArray();
                }
            }

            token.ThrowIfCancellationRequested();
            meshComponent.boneWeights1 = boneWeights;
        }

        /// <summary>
        /// Computes one cluster's bind-pose matrix from the bone's link matrix and the mesh matrix
        /// captured at bind time. Both are decomposed and rebuilt with only their translation
        /// multiplied by unitsScaleFactor, so a translation of 200 with a factor of 0.01 becomes 2.
        /// The result is the inverse of the scaled link matrix times the scaled mesh matrix.
        /// </summary>
        internal static Matrix4x4 GetSkinBindPose(FbxImporterInternalOptions options, IntPtr meshPtr, int skindIdx, int clusterIdx, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            double[] linkMatrixData = new double[16];

            NativeMethods.ExposeMesh_GetClusterTransformLinkMatrix(meshPtr, skindIdx, clusterIdx, linkMatrixData);
            Matrix4x4 linkMatrix = new Matrix4x4();
            linkMatrix.CreateMatrixFromBuffer(linkMatrixData);

            double[] meshMatrixData = new double[16];
            NativeMethods.ExposeMesh_GetClusterTransformMatrix(meshPtr, skindIdx, clusterIdx, meshMatrixData);
            Matrix4x4 meshMatrix = new Matrix4x4();

            meshMatrix.CreateMatrixFromBuffer(meshMatrixData);

            System.Numerics.Matrix4x4.Decompose(meshMatrix, out var scaleMesh, out var rotationMesh, out var translationMesh);
            Matrix4x4 meshMatrixScaled = NumericsExtension.ComposeMatrix(translationMesh * options.unitsScaleFactor, rotationMesh, scaleMesh);


            System.Numerics.Matrix4x4.Decompose(linkMatrix, out var scaleLink, out var rotationLink, out var translationLink);
            Matrix4x4 linkMatrixScaled = NumericsExtension.ComposeMatrix(translationLink * options.unitsScaleFactor, rotationLink, scaleLink);

            return linkMatrixScaled.Inverse() * meshMatrixScaled;
        }

        /// <summary>
        /// Accepts a found texture path only if its file name differs from the FBX file's own name
        /// and its first bytes match a known texture header. A file that cannot be read returns
        /// false.
        /// </summary>
        private static bool ValidateTextureFilePath(FbxImporterInternalOptions options, string filePath)
        {
            string mainFileName = Path.GetFileName(options.userOptions.Filename);
            string textureFileName = Path.GetFileName(filePath);
            // The texture search pattern ends with the texture's file name, so a texture that
            // shares the model's name would match the model file itself. This check rejects that
            // match.
            if (mainFileName == textureFileName)
            {
                return false;
            }

            TextureFileHeaderEnumerable enumerator = new TextureFileHeaderEnumerable();
            // Reads only as many bytes as the longest known header, which is enough to compare
            // every header prefix.
            byte[] fileData = IOHelper.ReadFileBytes(filePath, enumerator.maximumHeaderLength);
            if (fileData == null) return false;

            return ValidateMaterialTexturePathIsATexture(fileData, enumerator);
        }
        /// <summary>
        /// Returns true as soon as one header's bytes all equal the data at the same positions from
        /// offset 0, and false when no header matches.
        /// </summary>
        private static bool ValidateMaterialTexturePathIsATexture(byte[] data, TextureFileHeaderEnumerable fileTypeIterator)
        {
            foreach (byte[] header in fileTypeIterator)
            {
                int headerI = 0;
                bool headerMatch = true;
                foreach (byte headerByte in header)
                {
                    if (data[headerI] != headerByte)
                    {
                        headerMatch = false;
                        break;
                    }

                    headerI++;
                }

                if (headerMatch)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Fills the array with 1.0 in place and returns the same array, so each colour read in
        /// ProcessMaterialAttributes starts from ones and not from the previous colour's values.
        /// </summary>
        private static float[] ResetValuesToOne(float[] floatValues)
        {
            for (int i = 0; i < floatValues.Length; i++)
            {
                floatValues[i] = 1.0f;
            }

            return floatValues;
        }

        // NOTE: this should never be applied twice to avoid double scaling
        private static void ApplyGeometricTransformationForMeshIfUserSelected(FbxImporterInternalOptions options, IntPtr nodePtr,
                                                                            MeshComponent meshComponent, CancellationToken token)
        {
            // Verbose diagnostics only: each of the four geometric and pivot sets is printed only
            // when it differs from the identity layout checked below.
            if(options.userOptions.Verbose)
            {
                double[] dataBuffer = new double[9];

                NativeMethods.ExposeNode_CopyGeometricTransformationToBuffer(nodePtr, dataBuffer, FbxNode_EPivotSet.eSourcePivot);
                // Each buffer holds nine values: translation in slots 0 to 2, rotation in slots 3
                // to 5 and scale in slots 6 to 8. Identity is zeros for the first six and ones for
                // the last three.
                if (!(dataBuffer[0] == 0 && dataBuffer[1] == 0 && dataBuffer[2] == 0 &&
                    dataBuffer[3] == 0 && dataBuffer[4] == 0 && dataBuffer[5] == 0 &&
                    dataBuffer[6] == 1 && dataBuffer[7] == 1 && dataBuffer[8] == 1))
                    s_logger.Information($"\t#Sour.Geo=pos({dataBuffer[0]},{dataBuffer[1]},{dataBuffer[2]}), rot({dataBuffer[3]},{dataBuffer[4]},{dataBuffer[5]}), scale=({dataBuffer[6]},{dataBuffer[7]},{dataBuffer[8]})");

                NativeMethods.ExposeNode_CopyGeometricTransformationToBuffer(nodePtr, dataBuffer, FbxNode_EPivotSet.eDestinationPivot);
                if (!(dataBuffer[0] == 0 && dataBuffer[1] == 0 && dataBuffer[2] == 0 &&
                    dataBuffer[3] == 0 && dataBuffer[4] == 0 && dataBuffer[5] == 0 &&
                    dataBuffer[6] == 1 && dataBuffer[7] == 1 && dataBuffer[8] == 1))
                    s_logger.Information($"\t#Dest.Geo=pos({dataBuffer[0]},{dataBuffer[1]},{dataBuffer[2]}), rot({dataBuffer[3]},{dataBuffer[4]},{dataBuffer[5]}), scale=({dataBuffer[6]},{dataBuffer[7]},{dataBuffer[8]})");

                NativeMethods.ExposeNode_CopyPivotTransformationToBuffer(nodePtr, dataBuffer, FbxNode_EPivotSet.eSourcePivot);
                if (!(dataBuffer[0] == 0 && dataBuffer[1] == 0 && dataBuffer[2] == 0 &&
                    dataBuffer[3] == 0 && dataBuffer[4] == 0 && dataBuffer[5] == 0 &&
                    dataBuffer[6] == 1 && dataBuffer[7] == 1 && dataBuffer[8] == 1))
                    s_logger.Information($"\t#Sour.Piv=({dataBuffer[0]},{dataBuffer[1]},{dataBuffer[2]}) ({dataBuffer[3]},{dataBuffer[4]},{dataBuffer[5]}) ({dataBuffer[6]},{dataBuffer[7]},{dataBuffer[8]})");

                NativeMethods.ExposeNode_CopyPivotTransformationToBuffer(nodePtr, dataBuffer, FbxNode_EPivotSet.eDestinationPivot);
                if (!(dataBuffer[0] == 0 && dataBuffer[1] == 0 && dataBuffer[2] == 0 &&
                    dataBuffer[3] == 0 && dataBuffer[4] == 0 && dataBuffer[5] == 0 &&
                    dataBuffer[6] == 1 && dataBuffer[7] == 1 && dataBuffer[8] == 1))
                    s_logger.Information($"\t#Dest.Piv=({dataBuffer[0]},{dataBuffer[1]},{dataBuffer[2]}) ({dataBuffer[3]},{dataBuffer[4]},{dataBuffer[5]}) ({dataBuffer[6]},{dataBuffer[7]},{dataBuffer[8]})");

            }

            // Stays identity unless geometric transformation is enabled and non-identity. The
            // blendshape pass below still runs with it, converting absolute shapes either way.
            Matrix4x4 geometricMatrix = Matrix4x4.Identity;
            if (options.userOptions.UseGeometricTransformation)
            {
                double[] geometryDataBuffer = new double[9];

                NativeMethods.ExposeNode_CopyGeometricTransformationToBuffer(nodePtr, geometryDataBuffer, FbxNode_EPivotSet.eSourcePivot);
                //   none |sour|dest
                //Trans 0 0   0
                //Rot   0 0   0
                //Scale 1 1   1
                if (!(geometryDataBuffer[0] == 0 && geometryDataBuffer[1] == 0 && geometryDataBuffer[2] == 0 &&
                      geometryDataBuffer[3] == 0 && geometryDataBuffer[4] == 0 && geometryDataBuffer[5] == 0 &&
                      geometryDataBuffer[6] == 1 && geometryDataBuffer[7] == 1 && geometryDataBuffer[8] == 1))
                {
                    // Rotation order follows ProxyGetRotationOrder, so it is XYZ whenever
                    // ConvertSpace is set or the node's rotation property is inactive.
                    FbxEuler_EOrder rotationOrder = ProxyGetRotationOrder(options, nodePtr);

                    // Scaled like vertices, because the vertices were already converted to scene
                    // units in ImportMeshGeometry.
                    Vector3 translation = ReadFloatVectorFromBuffer(geometryDataBuffer, 0) * options.unitsScaleFactor;

                    Quaternion rotation = GetQuaternionFromRotationOrder(rotationOrder, ReadFloatVectorFromBuffer(geometryDataBuffer, 3));

                    Vector3 scaling = ReadFloatVectorFromBuffer(geometryDataBuffer, 6);

                    geometricMatrix = NumericsExtension.ComposeMatrix(translation, rotation, scaling);

                    // The geometric transform is baked directly into the mesh data. Running this a
                    // second time would apply it twice.
                    for (int vIdx = 0; vIdx < meshComponent.vertices.Length && !token.IsCancellationRequested; vIdx++)
                    {
                        meshComponent.vertices[vIdx] = NumericsExtension.MultiplyPoint(geometricMatrix, meshComponent.vertices[vIdx]);
                    }

                    for (int nIdx = 0; nIdx < meshComponent.normals.Length && !token.IsCancellationRequested; nIdx++)
                    {
                        meshComponent.normals[nIdx] = NumericsExtension.MultiplyPointVector(geometricMatrix, meshComponent.normals[nIdx]);
                    }

                    token.ThrowIfCancellationRequested();
                }
            }

            // ImportBlendShapes always assigns blendshapes, possibly as an empty array, before
            // this point, so the loop can iterate it directly.
            foreach (var blend in meshComponent.blendshapes)
            {
                token.ThrowIfCancellationRequested();
                for (int i = 0; i < blend.numberOfChannels; i++)
                {

                    BlendshapeChannel channel = blend.GetChannel(i);

                    token.ThrowIfCancellationRequested();
                    //skip channels imported without shapes
                    if (channel.numberOfShapes == 0 || channel.Shapes[0] == null)
                        continue;

                    foreach (var shape in channel.Shapes)
                    {
                        token.ThrowIfCancellationRequested();
                        if (shape.vertices == null)
                        {
                            continue;
                        }
                        for (int vi = 0; vi < shape.numberOfDiffPoints && !token.IsCancellationRequested; vi++)
                        {
                            int index = shape.GetDiffIndexToVertexIndex(vi);
                            if (shape.isAbsolute)
                            {
                                // Absolute shapes store positions. Transforming them and
                                // subtracting the already-transformed mesh vertex turns them into
                                // deltas in the same space. With an identity matrix, mesh vertex
                                // (1,0,0) and stored point (1.01,0,0) give the delta (0.01,0,0).
                                shape.vertices[vi] = NumericsExtension.MultiplyPoint(geometricMatrix, shape.vertices[vi]) - meshComponent.vertices[index];
                            }
                            else
                            {
                                shape.vertices[vi] = NumericsExtension.MultiplyPoint(geometricMatrix, shape.vertices[vi]);
                            }
                        }

                        for (int ni = 0; ni < shape.numberOfDiffNormals && !token.IsCancellationRequested; ni++)
                        {
                            int index = shape.GetDiffIndexToNormalIndex(ni);
                            if (shape.isAbsolute)
                            {
                                // Normals follow the same rule: the transformed absolute normal
                                // minus the final mesh normal at the mapped index.
                                shape.normals[ni] = NumericsExtension.MultiplyPointVector(geometricMatrix, shape.normals[ni]) - meshComponent.normals[index];
                            }
                            else
                            {
                                shape.normals[ni] = NumericsExtension.MultiplyPointVector(geometricMatrix, shape.normals[ni]);
                            }
                        }

                        token.ThrowIfCancellationRequested();
                        // Marks every processed shape relative, so the stored values are now
                        // deltas and the absolute branches do not apply to them afterwards.
                        shape.SetAbsolute(false);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the bone nearest to the hierarchy root, or null for no bones. Ties keep the
        /// earliest bone: depths [3, 2, 2] select index 1.
        /// </summary>
        private static TransformComponent GetRootBoneOfSkinBones(TransformComponent[] bones, CancellationToken token)
        {
            if (bones.Length.Equals(0)) return null;

            TransformComponent root = bones[0];
            int rank = HierarchyLevel(root);

            for (int i = 1; i < bones.Length; i++)
            {
                token.ThrowIfCancellationRequested();
                int currentRank = HierarchyLevel(bones[i]);
                if (currentRank < rank)
                {
                    root = bones[i];
                    rank = currentRank;
                }
            }
            return root;
        }

        /// <summary>
        /// Counts parents up to the top of the hierarchy. A transform with no parent is level 0,
        /// and a root-child-grandchild chain gives the grandchild level 2. A null transform returns
        /// -1.
        /// </summary>
        private static int HierarchyLevel(TransformComponent transform)
        {
            int level = -1;
            while (transform != null)
            {
                level++;
                transform = transform.parent;
            }

            return level;
        }

        /// <summary>
        /// Reads three consecutive values starting at startIndex. Point buffers call it with a
        /// stride of four, and the nine-value transform buffers with offsets 0, 3 and 6.
        /// </summary>
        private static Vector3 ReadFloatVectorFromBuffer(double[] buffer, int startIndex)
        {
            return new Vector3((float)buffer[startIndex], (float)buffer[startIndex + 1], (float)buffer[startIndex + 2]);
        }

        /// <summary>
        /// Same read as above, with each component multiplied by scale. ImportMeshGeometry uses it
        /// to convert vertices into scene units.
        /// </summary>
        private static Vector3 ReadFloatVectorFromBuffer(double[] buffer, int startIndex, float scale)
        {
            return 
            new Vector3(scale * (float)buffer[startIndex], 
                        scale * (float)buffer[startIndex + 1], 
                        scale * (float)buffer[startIndex + 2]);
        }
        private static Vector3 ReadFloatVectorFromBuffer(float[] buffer, int startIndex)
        {
            return new Vector3(buffer[startIndex], buffer[startIndex + 1], buffer[startIndex + 2]);
        }

        /// <summary>
        /// Uses the node's own rotation order only when space conversion is off and the node's
        /// rotation property is active. In every other case it returns XYZ.
        /// </summary>
        private
            static FbxEuler_EOrder ProxyGetRotationOrder(FbxImporterInternalOptions options,
                        IntPtr nodePtr,
                        FbxNode_EPivotSet pPivotSet = FbxNode_EPivotSet.eSourcePivot)
        {
            if (!options.userOptions.ConvertSpace &&
                    NativeMethods.ExposeNode_GetIsRotationPropertyActive(nodePtr))
            {
                return (FbxEuler_EOrder)NativeMethods.ExposeNode_GetRotationOrder(nodePtr, pPivotSet);
            }
            else
            {
                return FbxEuler_EOrder.eOrderXYZ;
            }
        }

        /// <summary>
        /// Builds the node's rotation from euler degrees. When the rotation property is active, it
        /// wraps that rotation as pre-rotation times rotation times post-rotation. The pre and post
        /// values come from one six-value buffer, pre in slots 0 to 2 and post in slots 3 to 5, and
        /// both are always read in XYZ order.
        /// </summary>
        private static Quaternion GetRotationWithPrePostRotationIfActive(FbxImporterInternalOptions options,
                                                                        IntPtr nodePtr,
                                                                        Vector3 eulerRotation)
        {
            var rotationOrder = ProxyGetRotationOrder(options, nodePtr);
            Quaternion rotation = GetQuaternionFromRotationOrder(rotationOrder, eulerRotation);

            if (NativeMethods.ExposeNode_GetIsRotationPropertyActive(nodePtr))
            {
                double[] buffer = new double[6];

                NativeMethods.ExposeNode_CopyPrePostRotationToBuffer(nodePtr, buffer, FbxNode_EPivotSet.eSourcePivot);

                Vector3 preRotationValues = ReadFloatVectorFromBuffer(buffer, 0);
                Vector3 postRotationValues = ReadFloatVectorFromBuffer(buffer, 3);

                Quaternion preRotation = GetQuaternionFromRotationOrder(FbxEuler_EOrder.eOrderXYZ, preRotationValues);
                Quaternion postRotation = GetQuaternionFromRotationOrder(FbxEuler_EOrder.eOrderXYZ, postRotationValues);

                return preRotation * rotation * postRotation;
            }
            return rotation;
        }

        /// <summary>
        /// Maps each order to three axes in the order they are applied. Unknown orders are logged
        /// and give identity, so the rotation is dropped without an exception.
        /// </summary>
        private static Quaternion GetQuaternionFromRotationOrder(FbxEuler_EOrder rotationOrder, Vector3 euler)
        {
            switch (rotationOrder)
            {
                case FbxEuler_EOrder.eOrderXYZ:
                    return GetQuaternionFromAxis(Vector3.UnitX, Vector3.UnitY, Vector3.UnitZ, euler);
                case FbxEuler_EOrder.eOrderXZY:
                    return GetQuaternionFromAxis(Vector3.UnitX, Vector3.UnitZ, Vector3.UnitY, euler);
                case FbxEuler_EOrder.eOrderYZX:
                    return GetQuaternionFromAxis(Vector3.UnitY, Vector3.UnitZ, Vector3.UnitX, euler);
                case FbxEuler_EOrder.eOrderYXZ:
                    return GetQuaternionFromAxis(Vector3.UnitY, Vector3.UnitX, Vector3.UnitZ, euler);
                case FbxEuler_EOrder.eOrderZXY:
                    return GetQuaternionFromAxis(Vector3.UnitZ, Vector3.UnitX, Vector3.UnitY, euler);
                case FbxEuler_EOrder.eOrderZYX:
                    return GetQuaternionFromAxis(Vector3.UnitZ, Vector3.UnitY, Vector3.UnitX, euler);
                default:
                    {
                        s_logger.Error($"Unsuported rotation order: {rotationOrder}");
                        return Quaternion.Identity;
                    }
            }
        }

        /// <summary>
        /// Dot with a unit axis picks out that axis's euler component. In the standard Hamilton
        /// product the right-most factor acts first, so axis1's rotation is applied first and
        /// axis3's last. For example, with XYZ order, euler (90,0,0) gives a 90° turn about X and
        /// identity for the other two factors.
        /// </summary>
        private static Quaternion GetQuaternionFromAxis(Vector3 axis1, Vector3 axis2, Vector3 axis3,
                                                                Vector3 euler)
        {
            return Quaternion.CreateFromAxisAngle(axis3, MathF_Deg2Rad * Vector3.Dot(axis3, euler))
                     * Quaternion.CreateFromAxisAngle(axis2, MathF_Deg2Rad * Vector3.Dot(axis2, euler))
                     * Quaternion.CreateFromAxisAngle(axis1, MathF_Deg2Rad * Vector3.Dot(axis1, euler));
        }

        /// <summary>
        /// Assigns per-polygon material indices from the node's first material element, then builds
        /// one MaterialComponent per node material and adds it to the mesh entity. Components are
        /// added in node material order, which is the order the polygon indices refer to. A node
        /// without materials returns at once.
        /// </summary>
        private static void
            ImportMaterials(FbxImporterInternalOptions options, IntPtr meshPtr, IntPtr nodePtr, MeshComponent meshComponent,
                            int[] triangleMapping,
                            CancellationToken token)
        {
            token.ThrowIfCancellationRequested();

            int noMaterials = NativeMethods.ExposeNode_GetMaterialCount(nodePtr);

            if (options.userOptions.Verbose)
            {
                s_logger.Information($"Material Count: {noMaterials}!");
            }
            if (noMaterials == 0)
                return;

            List<int[]> materialIds = AssociateMaterialToMesh(meshPtr, nodePtr, token);
            // AssociateMaterialToMesh puts at most one array in the list, so only that array is
            // used. When the list is empty or null, materialIndices is left unchanged.
            if (materialIds != null && materialIds.Count > 0)
            {
                meshComponent.materialIndices = materialIds[0];
            }

            for (int i = 0; i < noMaterials && !token.IsCancellationRequested; i++)
            {
                IntPtr materialPtr = NativeMethods.ExposeNode_GetMaterialAt(nodePtr, i);

                MaterialComponent materialComponent = ProcessMaterialAttributes(meshPtr, materialPtr, i, token);
                // Textures are attached to the component built from the same material pointer,
                // after its colours and factors are set.
                materialComponent = ProcessMaterialTextures(options, materialComponent, materialPtr, token);

                meshComponent.entity.AddComponent(materialComponent);
            }

            token.ThrowIfCancellationRequested();
        }


        /// <summary>
        /// Looks for the first mesh layer with vertex colours whose mapping mode is supported,
        /// arranges those colours per control point and stores them in meshComponent.colors. Layers
        /// without colours are skipped. The first usable layer ends the search, and when none is
        /// found, colors is set to null.
        /// </summary>
        private static void ImportVertexColors(FbxImporterInternalOptions options, IntPtr meshPtr, MeshComponent meshComponent, List<int> triangleMappingInformation, CancellationToken token)
        {
            
            int noControlPoints = NativeMethods.ExposeMesh_GetNumberOfControlPoints(meshPtr);
            int noPolygons = NativeMethods.ExposeMesh_GetNumberOfPolygons(meshPtr);
            int layerCount = NativeMethods.ExposeMesh_GetLayerCount(meshPtr);

            if (options.userOptions.Verbose) s_logger.Information("NUMBER OF LAYERS: " + layerCount);


            // Returns only when both counts are non-positive. A mesh with control points but no
            // polygons still goes through the layer loop.
            if (noControlPoints <= 0 && noPolygons <= 0)
                return;

            Color[] colorValues =null;
            Color[] meshColors;
            List<List<int>> vertexColorIndicesForMesh = new List<List<int>>();
            for (int i = 0; i < layerCount && !token.IsCancellationRequested; i++)
            {
                IntPtr currentLayer = NativeMethods.ExposeMesh_GetLayerAt(meshPtr, i);

                int vertexColorCount = NativeMethods.ExposeLayer_GetNumberOfVertexColors(currentLayer);
                if (vertexColorCount <= 0)
                {
                    colorValues = null;
                    continue;
                }
                vertexColorIndicesForMesh.Add(HandleColors(currentLayer, vertexColorCount, noPolygons, meshPtr, triangleMappingInformation, out meshColors, token));

                // HandleColors returns null for unsupported mapping modes, and the loop then moves
                // on to the next layer.
                if(vertexColorIndicesForMesh[i] == null)
                    continue;

                colorValues = ArrangeColors(meshPtr, currentLayer, noPolygons, vertexColorIndicesForMesh[i], meshColors, token);
                break;
            }

            token.ThrowIfCancellationRequested();
            meshComponent.colors = colorValues;
        }

        /// <summary>
        /// Chooses the arrangement by the layer's colour mapping mode. Modes other than
        /// by-control-point and by-polygon-vertex return null.
        /// </summary>
        private static Color[] ArrangeColors(IntPtr meshPtr,  IntPtr currentLayer, int noOfPolygons, List<int> colorIndicesForLayer, Color[] meshColors, CancellationToken token)
        {
            FbxLayerElement_EReferenceMode referenceMode = (FbxLayerElement_EReferenceMode)NativeMethods.ExposeLayer_GetColorRefferenceMode(currentLayer);

            FbxLayerElement_EMappingMode mappingMode = (FbxLayerElement_EMappingMode)NativeMethods.ExposeLayer_GetColorMappingMode(currentLayer);

            switch (mappingMode)
            {
                case FbxLayerElement_EMappingMode.eByControlPoint:
                    return ArrageColorsByControlPoint(meshPtr, currentLayer, referenceMode, noOfPolygons, colorIndicesForLayer, meshColors, token);
                case FbxLayerElement_EMappingMode.eByPolygonVertex:
                    return ArrangeColorsByPolygonVertex(meshPtr, currentLayer, referenceMode, noOfPolygons, colorIndicesForLayer, meshColors, token);
            }
            return null;
        }

        /// <summary>
        /// Builds one colour per control point from per-polygon-vertex colour indices. arrayIndex
        /// walks polygon vertices in order. eDirect writes at that running index, and
        /// eIndexToDirect writes at the vertex's control point. For example, polygon 1, vertex 0 of
        /// a triangle mesh has arrayIndex 3.
        /// </summary>
        private static Color[] ArrangeColorsByPolygonVertex(IntPtr meshPtr, IntPtr currentLayer, FbxLayerElement_EReferenceMode referenceMode, int noOfPolygons, List<int> colorIndicesForLayer, Color[] meshColors, CancellationToken token)
        {
            int noControlPoints = NativeMethods.ExposeMesh_GetNumberOfControlPoints(meshPtr);

            int arrayIndex = 0;
            
            var colorValues = new Color[noControlPoints];
            for (int p = 0; p < noOfPolygons && !token.IsCancellationRequested; p++)
            {
                int noPolygonVertices = NativeMethods.ExposeMesh_GetPolygonSize(meshPtr, p);

                for (int v = 0; v < noPolygonVertices; v++)
                {
                    int index;
                    if(referenceMode == FbxLayerElement_EReferenceMode.eDirect)
                        index = arrayIndex;
                    else if(referenceMode == FbxLayerElement_EReferenceMode.eIndexToDirect)
                        index = NativeMethods.ExposeMesh_GetPolygonVertex(meshPtr, p, v);
                    else
                    {
                        index = -1;
                        s_logger.Error("Error: FbxImporter:ArrangeColorsByPolygonVertex unhandled Refference mode");
                    }

                    // The colour comes from the index list at the running position, so the list
                    // must have one entry per polygon vertex, which HandleColors produces.
                    colorValues[index] = meshColors[colorIndicesForLayer[arrayIndex]];
                    arrayIndex++;
                }
            }
            token.ThrowIfCancellationRequested();
            return colorValues;
        }

        /// <summary>
        /// Writes each polygon vertex's colour onto its control point. A control point shared by
        /// several polygons keeps the colour from the last polygon visited.
        /// </summary>
        private static Color[] ArrageColorsByControlPoint(IntPtr meshPtr, IntPtr currentLayer, FbxLayerElement_EReferenceMode referenceMode, int noOfPolygons, List<int> colorIndicesForLayer, Color[] meshColors, CancellationToken token)
        {
            int noControlPoints = NativeMethods.ExposeMesh_GetNumberOfControlPoints(meshPtr);

            int arrayIndex = 0;

            var colorValues = new Color[noControlPoints];
            for (int p = 0; p < noOfPolygons && !token.IsCancellationRequested; p++)
            {
                int noPolygonVertices = NativeMethods.ExposeMesh_GetPolygonSize(meshPtr, p);

                for (int v = 0; v < noPolygonVertices; v++)
                {
                    int controlPointIndex = NativeMethods.ExposeMesh_GetPolygonVertex(meshPtr, p, v);

                    colorValues[controlPointIndex] = meshColors[colorIndicesForLayer[arrayIndex]];
                    arrayIndex++;
                }
            }

            token.ThrowIfCancellationRequested();
            return colorValues;
        }

        #region COLORS

        /// <summary>
        /// Reads every colour of the layer as RGBA floats into colorValues and returns one colour
        /// index per polygon vertex for supported mappings. Unsupported mappings return null after
        /// the colours are read. An unknown enum value throws ArgumentOutOfRangeException.
        /// </summary>
        private static List<int> HandleColors(IntPtr currentLayer, int vertexColorCount, int noOfPolygons, IntPtr meshPtr, List<int> triangleMappingInformation, out Color[] colorValues, CancellationToken token)
        {
            FbxLayerElement_EReferenceMode referenceMode = (FbxLayerElement_EReferenceMode)NativeMethods.ExposeLayer_GetColorRefferenceMode(currentLayer);
            FbxLayerElement_EMappingMode mappingMode = (FbxLayerElement_EMappingMode)NativeMethods.ExposeLayer_GetColorMappingMode(currentLayer);

            colorValues = new Color[vertexColorCount];
            for (int i = 0; i < vertexColorCount && !token.IsCancellationRequested; i++)
            {
                float[] data = new float[4];
                NativeMethods.ExposeLayer_GetVertexColor(currentLayer, i, data);
                Color color = new Color(data[0], data[1], data[2], data[3]);              
                colorValues[i] = color;
            }

            token.ThrowIfCancellationRequested();
            switch (mappingMode)
            {
                case FbxLayerElement_EMappingMode.eNone:
                    s_logger.Information("FbxLayerElement_EMappingMode.eNone: unsupported color mapping mode for polygon vertex");
                    return null;

                case FbxLayerElement_EMappingMode.eByControlPoint:
                    return HandleVertexColorByControlPoint(currentLayer, referenceMode, noOfPolygons, meshPtr, token);
                    
                case FbxLayerElement_EMappingMode.eByPolygonVertex:
                    return HandleVertexColorByPolygonVertex(currentLayer, referenceMode, noOfPolygons, meshPtr, token);

                case FbxLayerElement_EMappingMode.eByPolygon:
                    s_logger.Information("FbxLayerElement_EMappingMode.eByPolygon: unsupported color mapping mode for polygon vertex");
                    return null;
                    
                case FbxLayerElement_EMappingMode.eByEdge:
                    return null;
                    
                case FbxLayerElement_EMappingMode.eAllSame:
                    s_logger.Information("FbxLayerElement_EMappingMode.eAllSame: unsupported color mapping mode for polygon vertex");
                    return null;
                    
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// For control-point mapping, each polygon vertex's colour index is its control point
        /// (eDirect) or the layer index stored at that control point (eIndexToDirect). Other
        /// reference modes store -1 and log an error.
        /// </summary>
        private static List<int> HandleVertexColorByControlPoint(IntPtr currentLayer, FbxLayerElement_EReferenceMode referenceMode, 
            int noOfPolygons, IntPtr meshPtr, CancellationToken token)
        {
            List<int> colorIndices = new List<int>();
            for (int p = 0; p < noOfPolygons && !token.IsCancellationRequested; p++)
            {
                int noPolygonVertices = NativeMethods.ExposeMesh_GetPolygonSize(meshPtr, p);
                for (int v = 0; v < noPolygonVertices && !token.IsCancellationRequested; v++)
                {
                    int colIndex;
                    if (referenceMode == FbxLayerElement_EReferenceMode.eDirect)
                    {
                        colIndex = NativeMethods.ExposeMesh_GetPolygonVertex(meshPtr, p, v);
                    }
                    else if (referenceMode == FbxLayerElement_EReferenceMode.eIndexToDirect)
                    {
                        int controlPointIndex = NativeMethods.ExposeMesh_GetPolygonVertex(meshPtr, p, v);
                        colIndex = NativeMethods.ExposeLayer_GetLayerIndexAt(currentLayer, controlPointIndex);
                    }
                    else
                    {
                        colIndex = -1;
                        s_logger.Error("Error: FbxImporter:HandleVertexColorByControlPoint unhandled Refference mode");
                    }
                    colorIndices.Add(colIndex);
                }
            }
            token.ThrowIfCancellationRequested();
            return colorIndices;
        }

        /// <summary>
        /// For polygon-vertex mapping, the running polygon-vertex counter is the colour index
        /// (eDirect) or the position looked up in the layer's index array (eIndexToDirect). Other
        /// reference modes store -1 and log an error.
        /// </summary>
        private static List<int> HandleVertexColorByPolygonVertex(IntPtr currentLayer, FbxLayerElement_EReferenceMode referenceMode, int noOfPolygons, IntPtr meshPtr, CancellationToken token)
        {
            
            List<int> colorIndices = new List<int>();
            int arrayIndex = 0;
            for (int p = 0; p < noOfPolygons && !token.IsCancellationRequested; p++)
            {
                int noPolygonVertices = NativeMethods.ExposeMesh_GetPolygonSize(meshPtr, p);
                for (int v = 0; v < noPolygonVertices && !token.IsCancellationRequested; v++)
                {
                    int colIndex;
                    if (referenceMode == FbxLayerElement_EReferenceMode.eDirect)
                    {
                        colIndex = arrayIndex;
                    }
                    else if(referenceMode == FbxLayerElement_EReferenceMode.eIndexToDirect)
                    {
                        colIndex = NativeMethods.ExposeLayer_GetLayerIndexAt(currentLayer, arrayIndex);
                    }
                    else
                    {
                        colIndex = -1;
                       s_logger.Error("Error: FbxImporter:HandleVertexColorByControlPoint unhandled Refference mode");
                    }
                    arrayIndex++;
                    colorIndices.Add(colIndex);
                }
            }
            token.ThrowIfCancellationRequested();
            return colorIndices;
        }

        #endregion COLORS

        /// <summary>
        /// Reads per-polygon material indices from the mesh's first material element. Returns null
        /// when there is no element, and an empty list when the element has no index array.
        /// eByPolygon is accepted only when it has exactly one index per polygon, and eAllSame
        /// expands its single index to every polygon. Any other mapping mode throws.
        /// </summary>
        private static List<int[]> AssociateMaterialToMesh(IntPtr meshPtr, IntPtr nodePtr, CancellationToken token)
        {
            IntPtr elementMaterial = NativeMethods.ExposeMesh_GetElementMaterial(meshPtr, 0);

            if (elementMaterial != IntPtr.Zero)
            {
                IntPtr materialIndicesLayerElement =
                    NativeMethods.ExposeMesh_GetElementMaterialIndexArray(meshPtr, elementMaterial);

                FbxLayerElement_EMappingMode mappingMode =
                    (FbxLayerElement_EMappingMode)NativeMethods.ExposeMesh_GetElementMaterialMappingMode(meshPtr,
                        elementMaterial);
                List<int[]> materialMapping = new List<int[]>();

                if (materialIndicesLayerElement != IntPtr.Zero)
                {
                    switch (mappingMode)
                    {
                        case FbxLayerElement_EMappingMode.eByPolygon:
                            {
                                int noIndices =
                                    NativeMethods.ExposeMesh_GetElementMaterialIndicesCount(meshPtr,
                                        materialIndicesLayerElement);
                                // When the count does not match the polygon count, the list stays
                                // empty and the mesh keeps its existing material indices.
                                if (noIndices == NativeMethods.ExposeMesh_GetNumberOfPolygons(meshPtr))
                                {
                                    int[] materialIndices = new int[noIndices];

                                    for (int i = 0; i < noIndices && !token.IsCancellationRequested; i++)
                                    {
                                        materialIndices[i] =
                                            NativeMethods.ExposeMesh_GetElementMaterialIndexAt(meshPtr,
                                                materialIndicesLayerElement, i);
                                    }

                                    token.ThrowIfCancellationRequested();
                                    materialMapping.Add(materialIndices);
                                }
                            }
                            break;
                        case FbxLayerElement_EMappingMode.eAllSame:
                            {
                                int materialIndex = NativeMethods.ExposeMesh_GetElementMaterialIndexAt(meshPtr,
                                    materialIndicesLayerElement, 0);

                                // For example, index 2 on a mesh with 4 polygons gives [2, 2, 2,
                                // 2].
                                int noPolygons = NativeMethods.ExposeMesh_GetNumberOfPolygons(meshPtr);
                                int[] materialIndices = new int[noPolygons];
                                for (int i = 0; i < noPolygons && !token.IsCancellationRequested; i++)
                                {
                                    materialIndices[i] = materialIndex;
                                }

                                token.ThrowIfCancellationRequested();
                                materialMapping.Add(materialIndices);
                            }
                            break;
                        default:
                            throw new Exception($"Invalid mapping mode for material: {mappingMode}");
                    }
                }


                return materialMapping;
            }

            return null;
        }

        /// <summary>
        /// Builds a MaterialComponent from the native material's class. Phong reads ambient,
        /// diffuse, specular, emissive, reflection and four factors, with colour alpha 1. Lambert
        /// reads ambient, diffuse, emissive and transparency, with alpha 0. Any other class reads
        /// the same three colours with alpha 0 and marks the material as Lambert.
        /// </summary>
        private static MaterialComponent ProcessMaterialAttributes(IntPtr meshPtr, IntPtr materialPtr, int materialIndex, CancellationToken token)
        {
            MaterialComponent materialComponent = new MaterialComponent();

            float[] data = new float[3];
            data = ResetValuesToOne(data);

            materialComponent.name = WrapperGetName(
                                        materialPtr, 
                                        NativeMethods.ExposeSurfMat_GetMaterialNameLength, 
                                        NativeMethods.ExposeSurfMat_GetMaterialName);



            // Phong is checked before Lambert, so a material that would pass both checks is
            // treated as Phong.
            if (NativeMethods.ExposeSurfMat_MaterialClassIdIsFbxSurfacePhong(materialPtr))
            {
                materialComponent.SetShadingModel(lambert: false, phong: true);
                NativeMethods.ExposeSurfMat_GetAmbientColor(materialPtr, data);
                Color ambientColor = new Color(data[0], data[1], data[2], 1.0f);
                materialComponent.ambientColor = ambientColor;

                data = ResetValuesToOne(data);
                NativeMethods.ExposeSurfMat_GetDiffuseColor(materialPtr, data);
                Color diffuseColor = new Color(data[0], data[1], data[2], 1.0f);
                materialComponent.diffuseColor = diffuseColor;

                data = ResetValuesToOne(data);
                NativeMethods.ExposeSurfMat_GetSpecular(materialPtr, data);
                Color specularColor = new Color(data[0], data[1], data[2], 1.0f);
                materialComponent.specularColor = specularColor;

                data = ResetValuesToOne(data);
                NativeMethods.ExposeSurfMat_GetEmissive(materialPtr, data);
                Color emissiveColor = new Color(data[0], data[1], data[2], 1.0f);
                materialComponent.emissiveColor = emissiveColor;

                data = ResetValuesToOne(data);
                NativeMethods.ExposeSurfMat_GetReflection(materialPtr, data);
                materialComponent.reflection = data;

                data = ResetValuesToOne(data);

                materialComponent.transparencyFactor = NativeMethods.ExposeSurfMat_GetTransparencyFactor(materialPtr);

                materialComponent.shininess = NativeMethods.ExposeSurfMat_GetShininess(materialPtr);

                materialComponent.specularFactor = NativeMethods.ExposeSurfMat_GetSpecularFactor(materialPtr);

                materialComponent.reflectionFactor = NativeMethods.ExposeSurfMat_GetReflectionFactor(materialPtr);
            }

            else if (NativeMethods.ExposeSurfMat_MaterialClassIdIsFbxSurfaceLambert(materialPtr))
            {
                materialComponent.SetShadingModel(lambert: true, phong: false);
                NativeMethods.ExposeSurfMat_GetAmbientColor(materialPtr, data);
                Color ambientColor = new Color(data[0], data[1], data[2], 0.0f);
                materialComponent.ambientColor = ambientColor;

                data = ResetValuesToOne(data);
                NativeMethods.ExposeSurfMat_GetDiffuseColor(materialPtr, data);
                Color diffuseColor = new Color(data[0], data[1], data[2], 0.0f);
                materialComponent.diffuseColor = diffuseColor;

                data = ResetValuesToOne(data);
                NativeMethods.ExposeSurfMat_GetEmissive(materialPtr, data);
                Color emissiveColor = new Color(data[0], data[1], data[2], 0.0f);
                materialComponent.emissiveColor = emissiveColor;

                data = ResetValuesToOne(data);

                materialComponent.transparencyFactor = NativeMethods.ExposeSurfMat_GetTransparencyFactor(materialPtr);
            }
            else
            {
                materialComponent.isLambert = true;
                NativeMethods.ExposeSurfMat_GetAmbientColor(materialPtr, data);
                Color ambientColor = new Color(data[0], data[1], data[2], 0f);
                materialComponent.ambientColor = ambientColor;

                data = ResetValuesToOne(data);
                NativeMethods.ExposeSurfMat_GetDiffuseColor(materialPtr, data);
                Color diffuseColor = new Color(data[0], data[1], data[2], 0f);
                materialComponent.diffuseColor = diffuseColor;

                data = ResetValuesToOne(data);
                NativeMethods.ExposeSurfMat_GetEmissive(materialPtr, data);
                Color emissiveColor = new Color(data[0], data[1], data[2], 0f);
                materialComponent.emissiveColor = emissiveColor;
                data = ResetValuesToOne(data);
            }

            return materialComponent;
        }

        /// <summary>
        /// Attaches texture files found for the material's properties. For each property's source
        /// textures, it reads the file name stored in the FBX, searches the FBX file's directory
        /// tree for a file ending in that name, and adds the first match that passes
        /// ValidateTextureFilePath under the property's texture type. Layered textures throw. The
        /// method depends on userOptions.Filename pointing at the FBX file.
        /// </summary>
        private static MaterialComponent ProcessMaterialTextures(FbxImporterInternalOptions options, MaterialComponent materialComponent, IntPtr materialPtr, 
            CancellationToken token)
        {
            int noTextures = NativeMethods.ExposeSurfMat_GetTextureCount(materialPtr);

            for (int i = 0; i < noTextures && !token.IsCancellationRequested; i++)
            {
                IntPtr fbxProperty = NativeMethods.ExposeSurfMat_GetPropertyAt(materialPtr, i);

                if (NativeMethods.ExposeFbxProperty_IsValid(fbxProperty))
                {
                    int noSrcObjects = NativeMethods.ExposeFbxProperty_GetTextureSrcObjectCount(fbxProperty);

                    for (int j = 0; j < noSrcObjects && !token.IsCancellationRequested; j++)
                    {
                        IntPtr layeredTexture = NativeMethods.ExposeFbxProperty_GetLayeredTextureGetSrcObject(fbxProperty, j);

                        if (layeredTexture != IntPtr.Zero)
                        {
                            s_logger.Information("material is layered");
                            throw new Exception("Layerd Texture is currently unsupported\n");
                        }
                        else
                        {
                            IntPtr texture = NativeMethods.ExposeFbxProperty_GetTextureGetSrcObject(fbxProperty, j);
                            if (texture == IntPtr.Zero)
                                continue;

                            // The property's type name picks the texture slot. Bump and NormalMap
                            // both map to TextureType.normal, and unrecognised types are ignored.
                            string type = ExposeFbxProperty_GetTextureTypeMarshalled(fbxProperty);

                            IntPtr textureFile = NativeMethods.ExposeFbxProperty_GetTextureAsTextureFile(fbxProperty, texture);
                            
                            switch (type)
                            {
                                case "DiffuseColor":

                                    string fileName = ExposeFbxProperty_GetFileTextureFileNameMarshalled(fbxProperty, textureFile);
                                    string shortName = Path.GetFileName(fileName);
                                    string directoryPath = Path.GetDirectoryName(options.userOptions.Filename);
                                    string[] paths;
                                    try
                                    {
                                        // Example: a stored name of "wood.png" gives the pattern
                                        // "*wood.png". That matches both "wood.png" and
                                        // "darkwood.png" anywhere under the FBX file's directory,
                                        // and paths[0] is whichever the file system lists first.
                                        // Only this branch catches UnauthorizedAccessException and
                                        // continues with no matches.
                                        paths = Directory.GetFiles(directoryPath, "*" + Path.GetFileName(fileName), SearchOption.AllDirectories);
                                    }
                                    catch (UnauthorizedAccessException e)
                                    {
                                        s_logger.Error(e.Message);
                                        paths = Array.Empty<string>();
                                    }
                                    if (paths.Length != 0)
                                    {
                                        if (ValidateTextureFilePath(options, paths[0]))
                                        {
                                            materialComponent.textures.Add(TextureType.color,
                                                new Texture(paths[0], TextureType.color));
                                        }
                                    }

                                    if (paths.Length != 0)
                                    {
                                        if (options.userOptions.Verbose)
                                        {
                                            s_logger.Information($"Diffuse Color map name: {paths[0]}");
                                        }
                                    }
                                    break;
                                case "SpecularColor":
                                    fileName = ExposeFbxProperty_GetFileTextureFileNameMarshalled(fbxProperty, textureFile);
                                    directoryPath = Path.GetDirectoryName(options.userOptions.Filename);
                                    paths = Directory.GetFiles(directoryPath, "*" + Path.GetFileName(fileName), SearchOption.AllDirectories);
                                    if (paths.Length != 0)
                                    {
                                        if (ValidateTextureFilePath(options, paths[0]))
                                        {
                                            materialComponent.textures.Add(TextureType.speculars,
                                                new Texture(paths[0], TextureType.speculars));
                                        }
                                    }

                                    if (paths.Length != 0 && options.userOptions.Verbose)
                                    {
                                        s_logger.Information($"Specular Color map name: {paths[0]}");
                                    }
                                    break;
                                case "EmissiveColor":
                                    fileName = ExposeFbxProperty_GetFileTextureFileNameMarshalled(fbxProperty, textureFile);
                                    directoryPath = Path.GetDirectoryName(options.userOptions.Filename);
                                    paths = Directory.GetFiles(directoryPath, "*" + Path.GetFileName(fileName), SearchOption.AllDirectories);
                                    if (paths.Length != 0)
                                    {
                                        if (ValidateTextureFilePath(options, paths[0]))
                                        {
                                            materialComponent.textures.Add(TextureType.emissive,
                                                new Texture(paths[0], TextureType.emissive));
                                        }
                                    }

                                    if (paths.Length != 0 && options.userOptions.Verbose)
                                    {
                                        s_logger.Information($"EmissiveColor Color map name: {paths[0]}");
                                    }
                                    break;
                                case "Bump":
                                    fileName = ExposeFbxProperty_GetFileTextureFileNameMarshalled(fbxProperty, textureFile);
                                    directoryPath = Path.GetDirectoryName(options.userOptions.Filename);
                                    paths = Directory.GetFiles(directoryPath, "*" + Path.GetFileName(fileName), SearchOption.AllDirectories);
                                    if (paths.Length != 0)
                                    {
                                        if (ValidateTextureFilePath(options, paths[0]))
                                        {
                                            materialComponent.textures.Add(TextureType.normal,
                                                new Texture(paths[0], TextureType.normal));
                                        }
                                    }

                                    if (paths.Length != 0 && options.userOptions.Verbose)
                                    {
                                        s_logger.Information($"Bump Color map name: {paths[0]}");
                                    }
                                    break;
                                case "NormalMap":
                                    fileName = ExposeFbxProperty_GetFileTextureFileNameMarshalled(fbxProperty, textureFile);
                                    directoryPath = Path.GetDirectoryName(options.userOptions.Filename);
                                    paths = Directory.GetFiles(directoryPath, "*" + Path.GetFileName(fileName), SearchOption.AllDirectories);
                                    if (paths.Length != 0)
                                    {
                                        if (ValidateTextureFilePath(options, paths[0]))
                                        {
                                            materialComponent.textures.Add(TextureType.normal,
                                                new Texture(paths[0], TextureType.normal));
                                        }
                                    }

                                    if (paths.Length != 0 && options.userOptions.Verbose)
                                    {
                                        s_logger.Information($"Normal Color map name: {paths[0]}");
                                    }
                                    break;
                                default:
                                    break;
                            }

                        }
                    }
                }
            }

            token.ThrowIfCancellationRequested();
            return materialComponent;
        }

        #endregion

        #region HELPER

        /// <summary>
        /// Loads a scene from a file and returns its handle, or IntPtr.Zero when the scene is
        /// invalid. This method does not destroy the returned handle. The options object only
        /// supplies redirectStdHandles to the loader.
        /// </summary>
        public static IntPtr GetSceneFromFile(string fbxFileName)
        {
            s_logger.Verbose("FBX Importer trying to load scene from '" + fbxFileName + "'");
            FbxImporterOptions options = new FbxImporterOptions()
            {
                OverrideRootName = false,
                ImportAnimations = false,
                redirectStdHandles = true,
                ImportMaterials = false,
                _forceSmoothingGroups = false,
                Filename = fbxFileName
            };
            IntPtr scenePtr = NativeMethods.ExposeScene_LoadFbxFromFile(new StringBuilder(fbxFileName),
                                                options.redirectStdHandles);

            bool success = NativeMethods.ExposeScene_IsSceneValid(scenePtr);

            return success ? scenePtr : IntPtr.Zero;
        }

        /// <summary>
        /// Calls counter once for each node that has a mesh, passing that mesh's polygon count. The
        /// count is read without triangulating, so it reflects the polygons as stored. Cancellation
        /// throws between nodes.
        /// </summary>
        public static void SceneNodesPolygonIterator(IntPtr scenePtr, Action<IntPtr, int> counter, CancellationToken token)
        {
            ForEachNodeInSceneDo(scenePtr, nodePtr =>
            {
                token.ThrowIfCancellationRequested();

                IntPtr meshPtr = NativeMethods.ExposeNode_GetMesh(nodePtr);
                if (meshPtr == IntPtr.Zero) return;

                int noPolygons = NativeMethods.ExposeMesh_GetNumberOfPolygons(meshPtr);

                s_logger.Verbose($"- node ({nodePtr}): {noPolygons} polygons");
                counter(nodePtr, noPolygons);
            });
        }

        /// <summary>
        /// Calls counter once for each non-blank texture file name referenced by a node's
        /// materials, visiting materials, then properties, then source objects. A layered texture
        /// throws, and cancellation is checked at every level.
        /// </summary>
        public static void SceneNodesTextureIterator(IntPtr scenePtr, Action<IntPtr, string> counter, CancellationToken token)
        {
            ForEachNodeInSceneDo(scenePtr, nodePtr =>
            {
                if (nodePtr == IntPtr.Zero) return;

                int noMaterials = NativeMethods.ExposeNode_GetMaterialCount(nodePtr);

                if (noMaterials == 0) return;

                for (int i = 0; i < noMaterials; i++)
                {
                    token.ThrowIfCancellationRequested();
                    IntPtr materialPtr = NativeMethods.ExposeNode_GetMaterialAt(nodePtr, i);

                    int noTextures = NativeMethods.ExposeSurfMat_GetTextureCount(materialPtr);

                    for (int j = 0; j < noTextures; j++)
                    {
                        token.ThrowIfCancellationRequested();
                        IntPtr fbxProperty = NativeMethods.ExposeSurfMat_GetPropertyAt(materialPtr, j);
                        int noSrcObjects = NativeMethods.ExposeFbxProperty_GetTextureSrcObjectCount(fbxProperty);

                        for (int k = 0; k < noSrcObjects; k++)
                        {
                            token.ThrowIfCancellationRequested();
                            IntPtr layeredTexture =
                                NativeMethods.ExposeFbxProperty_GetLayeredTextureGetSrcObject(fbxProperty, k);

                            if (layeredTexture != IntPtr.Zero)
                            {
                                throw new Exception("Layered Texture is currently unsupported\n");
                            }

                            IntPtr texture = NativeMethods.ExposeFbxProperty_GetTextureGetSrcObject(fbxProperty, k);
                            if (texture == IntPtr.Zero)
                                continue;

                            IntPtr textureFile =
                                NativeMethods.ExposeFbxProperty_GetTextureAsTextureFile(fbxProperty, texture);
                            string fileName = ExposeFbxProperty_GetFileTextureFileNameMarshalled(fbxProperty, textureFile);

                            if (string.IsNullOrWhiteSpace(fileName)) continue;

                            s_logger.Verbose($"- found texture file at '{fileName}'");
                            counter(nodePtr, fileName);
                        }
                    }
                }
            });
        }

        #endregion
    }
}
