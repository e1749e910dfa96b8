/*
 * Supplies debug drawing options: a group of sensor-display toggles and a component that draws a
 * marker shape at its entity's transform. The toggles all carry IgnoreMember, so MessagePack skips
 * them and they keep their initial values unless set at runtime, while the marker fields are keyed
 * and serialized. OnGizmoDraw reads the marker fields on each call and draws every enabled shape
 * with the same Size and Color.
 */
using MessagePack;
using Entities.Pipeline.Passes;

using Entities.Persistence;
using Entities.Helper;

using EntityTypes.Color;
using EntityTypes.ExposedDetails.Attributes;
using System.Numerics;

namespace Entities.Components
{
    public class DrawDebugSensorsSettings
    {
        [IgnoreMember, ExposedProperty("Show Sensor positions DEBUG")]
        public bool ShowSensorPositions { get; set; } = false;

        [IgnoreMember, ExposedProperty("Include Raw")]
		public bool IncludeRaw { get; set; } = false;

        [IgnoreMember, ExposedProperty("Include Magnetometer")]
		public bool IncludeMag { get; set; } = true;

        [IgnoreMember, ExposedProperty("Include Gyro")]
		public bool IncludeGyro { get; set; } = true;

        [IgnoreMember, ExposedProperty("Include Accel")]
		public bool IncludeAccel { get; set; } = true;

        /// <summary>
        /// Named IncludeSpace in code but exposed under the label Include Forward.
        /// </summary>
        [IgnoreMember, ExposedProperty("Include Forward")]
		public bool IncludeSpace { get; set; } = true;
    }

	public class NullComponent : ViewObjectBaseComponent, IGizmoPassHandler
	{
		/// <summary>
		/// Shared scale for every shape; the circle gets half of it, so the default 0.05 passes
		/// 0.025 to Arc.
		/// </summary>
		[Key("size"), ExposedProperty("Size")]
		public float Size = 0.05f;
		[Key("point"), ExposedProperty("Point")]
		public bool Point = false;
		[Key("cube"), ExposedProperty("Cube")]
		public bool Cube = false;
		[Key("circle"), ExposedProperty("Circle")]
		public bool Circle = false;
		[Key("color"), ExposedProperty("Color")]
		public Color Color = new Color(1,1,1,1);
		[Key("cross"), ExposedProperty("Cross")]
		public bool Cross = true;
		[Key("axis"), ExposedProperty("Axis")]
		public bool Axis = false;

		[IgnoreMember]
		public override string FriendlyName
		{
			get
			{
				return "NullShape";
			}
		}
		public void OnGizmoDraw(bool selected)
		{
			// Nothing is drawn while the component is hidden, whatever the shape flags say.
			if (!this.Visible) return;

			if (this.Point)
			{
				// The point suffix keeps the sphere's id apart from the other shapes, which all
				// share the bare guid string.
				EntitiesGizmo.DrawSphere(entity.guid.ToString() + "point", entity.transform.position, Size, (Vector4)Color);
			}

			if (Cube)
			{
				EntityGizmoShapes.DrawWireBox(entity.guid.ToString(), entity.transform.localToWorldMatrix, Vector3.Zero, new Vector3(Size, Size, Size), Color);
			}
			
			if (Cross)
			{
				EntityGizmoShapes.Cross(entity.guid.ToString(), entity.transform.localToWorldMatrix, Size, (Vector4)Color);
			}

			if (this.Axis)
			{
				EntityGizmoShapes.Pivot(entity.guid.ToString(), entity.transform.localToWorldMatrix, Size, (Vector4)Color);
			}
			
			if (this.Circle)
			{
				EntityGizmoShapes.Arc(entity.guid.ToString(), entity.transform.position, entity.transform.forward, entity.transform.up, Size / 2f, 0f, 360f, (Vector4)Color);
			}
		}
	}
}
