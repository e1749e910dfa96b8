/*
 * Copies per-sensor readings from a sensor hub frame into MCU sensor components, either straight
 * from one frame or blended between two frames by a fraction. Subclasses supply root entity
 * creation and the per-frame world update, and can call the two shared mapping methods for each
 * MCU. Both mapping methods write the same fields in the same order: common inertial data and
 * flags first, then glove-only position data, then extra fields for the sensor at address 7.
 */
using System.Numerics;
using EntityTypes.LiveInputFrames;
using EntityMathematics.Extensions;
using Entities.Components.LiveInput;

namespace Entities.JalvorixCaptureTools.SensorHub
{
    /// <summary> Map the SensorhubFrame object to entity and component structures and set their values.</summary>
    public abstract class SensorHubFrameToWorldUpdater<T> : ILiveInputFrameToWorldUpdater<T, SensorHubFrame>
    where T : SensorHubComponent
    {
        public abstract Entity CreateLiveInputRoot(SensorHubFrame frame);

        public abstract T UpdateFrameToWorld(Entity rootEntity, SensorHubFrame frame, SensorHubFrame definitionFrame);

        public void MapMCUToSensorComponent(MCUSensorComponent component, ref SensorHubFrameMCU mcu)
        {
            component.byteAddr = mcu.addr;
            component.isOffline = !mcu.isPopulatedByHubFrame;
            // An invalid quaternion is skipped, so the component keeps whatever quaternion it held
            // before.
            if(QuaternionExtensions.IsQuaternionValid(mcu.quaternion))
                component.quaternion = mcu.quaternion;
            component.acceleration = mcu.acceleration;
            component.accelometerOverflow = mcu.AccelOverflow;
            component.gyro = mcu.gyro;
            component.gyrometerOverflow = mcu.GyroOverflow;
            component.magnetometer = mcu.magnetometer;
            component.magnetometerOverflow = mcu.MagOverflow;
            component.magneticInterference = mcu.MagneticInterference;
            component.localSettingTrust = mcu.Local_settings_trust;
            component.lost = mcu.Lost;

            // Components that are not smartgloves stop here, leaving their position and EMF fields
            // as earlier calls left them.
            if (!component.isSmartglove)
                return;

            component.IsEMFSaturated = mcu.isEMFSaturated;
            component.position = mcu.position;

            // Address 7 also gets covariances and EMF flags, and its isOffline is overwritten by
            // coil presence, replacing the value set from isPopulatedByHubFrame above.
            if (component.byteAddr == 7 /*EMF SENSOR*/ )
            {
                component.covariance_position = mcu.covariance_pos;
                component.covariance_quaternion = mcu.covariance_rot;
                component.IsEmfFlipDecided = mcu.isEmfFlipDecided;
                component.RelativeEmfResidual = mcu.relativeEmfResidual;
                component.isOffline = !mcu.isCoilPresent;
            }
        }
        /// <summary>
        /// Continuous values are linearly blended by fraction, while flags and discrete values come
        /// from nextFrame alone; for example, fraction 0.25 with acceleration (0,0,4) then (0,0,8)
        /// gives (0,0,5).
        /// </summary>
        public void MapMCUToSensorComponent(MCUSensorComponent component, SensorHubFrameMCU prevFrame, SensorHubFrameMCU nextFrame, float fraction)
        {
            // The address comes from nextFrame, so the address-7 branch below follows the next
            // frame's address.
            component.byteAddr = nextFrame.addr;
            component.isOffline = !nextFrame.isPopulatedByHubFrame;
            // Validity is checked only on nextFrame; the quaternion from prevFrame is blended as
            // it stands.
            if(QuaternionExtensions.IsQuaternionValid(nextFrame.quaternion))
                component.quaternion = Quaternion.Lerp(prevFrame.quaternion, nextFrame.quaternion, fraction);
            component.acceleration = Vector3.Lerp(prevFrame.acceleration, nextFrame.acceleration, fraction);
            component.accelometerOverflow = nextFrame.AccelOverflow;
            component.gyro = Vector3.Lerp(prevFrame.gyro, nextFrame.gyro, fraction);
            component.gyrometerOverflow = nextFrame.GyroOverflow;
            component.magnetometer = Vector3.Lerp(prevFrame.magnetometer, nextFrame.magnetometer, fraction);
            component.magnetometerOverflow = nextFrame.MagOverflow;
            component.magneticInterference = nextFrame.MagneticInterference;
            component.localSettingTrust = nextFrame.Local_settings_trust;
            component.lost = nextFrame.Lost;

            if (!component.isSmartglove)
                return;

            component.IsEMFSaturated = nextFrame.isEMFSaturated;
            component.position = Vector3.Lerp(prevFrame.position, nextFrame.position, fraction);

            if (component.byteAddr == 7 /*EMF SENSOR*/ )
            {
                component.covariance_position = nextFrame.covariance_pos;
                component.covariance_quaternion = nextFrame.covariance_rot;
                component.IsEmfFlipDecided = nextFrame.isEmfFlipDecided;
                component.RelativeEmfResidual = nextFrame.relativeEmfResidual;
                component.isOffline = !nextFrame.isCoilPresent;
            }
        }
    }
}
