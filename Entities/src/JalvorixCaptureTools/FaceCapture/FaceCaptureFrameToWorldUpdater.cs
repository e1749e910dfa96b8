using Entities.Components;
using Entities.Components.LiveInput;
using Entities.Pipeline;
using Entities.JalvorixCaptureTools.SensorHub;
using EntityMathematics;

namespace Entities.JalvorixCaptureTools.FaceCapture
{
    /// <summary>
    /// Specialized method to transform a FaceFrame into an entity processing tree
    /// </summary>
    public class FaceCaptureFrameToWorldUpdater : ILiveInputFrameToWorldUpdater<FaceCaptureComponent, EntityTypes.LiveInputFrames.FaceFrame>
    {
        /// <summary>
        /// The entity name comes from the frame's product id, so the same device always gets the
        /// same name.
        /// </summary>
        public Entity CreateLiveInputRoot(EntityTypes.LiveInputFrames.FaceFrame frame)
        {
            var name = ConvertFaceCaptureIDToFaceCaptureName(frame.UserProductID);
            return EntityFactory.CreateAnimatableEntityWithTransform(name);
        }

        /// <summary>
        /// The component is created on first use and then reused; device id, type and timestamp are
        /// refreshed on every frame. definitionFrame is not used.
        /// </summary>
        public FaceCaptureComponent UpdateFrameToWorld(Entity rootEntity, EntityTypes.LiveInputFrames.FaceFrame frame, EntityTypes.LiveInputFrames.FaceFrame definitionFrame)
        {
            var faceCaptureID = frame.UserProductID;

            var liveComponent = rootEntity.GetComponent<FaceCaptureComponent>();

            if (liveComponent == null)
            {
                liveComponent = new FaceCaptureComponent(frame.deviceType);
                rootEntity.AddComponent(liveComponent);
            }

            liveComponent.SetDeviceID(faceCaptureID);
            liveComponent.SetDeviceType(frame.deviceType);
            liveComponent.timeStamp = frame.TimeStamp;

            // Update the unmapped animation data
            MapStructToComponent(liveComponent, frame);

            return liveComponent;
        }

        /// <summary>
        /// Specialists function that does specific remapping between the native data and the nodes in the mapped skeleton
        /// </summary>
        /// <param name="faceCaptureComponent"></param>
        /// <param name="frame"></param>
        public void MapStructToComponent(FaceCaptureComponent faceCaptureComponent, EntityTypes.LiveInputFrames.FaceFrame frame)
        {
            // Update the HP face and the LP face                        
            faceCaptureComponent.Update(
                frame.shapeValues,frame.headRotation,frame.leftEyeRotation,frame.rightEyeRotation);
        }

        /// <summary> 
        /// in order to correctly identify the sensor id's on live inputs we need to get a name from the ID
        /// </summary>
        public static string ConvertFaceCaptureIDToFaceCaptureName(string faceID)
        {
            // Example: id "A1" gives "Face Capture (A1)".
            return string.Format("Face Capture (" + faceID + ")");
        }
    }
}
