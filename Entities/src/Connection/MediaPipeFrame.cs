using System;
using System.Net.NetworkInformation;
using System.Numerics;
using EntityTypes;
using MessagePack;

namespace Entities.Connection
{
	/// <summary>
	/// The true argument keys members by property name rather than by index.
	/// </summary>
	[MessagePackObject(true)]
	public class MediaPipeFrame : EntityTypes.LiveInputFrames.BaseLiveInputFrame
	{
		/// <summary>
		/// Does the frame contain pose data
		/// </summary>
		public bool HasPose { get; set; }

		/// <summary>
		/// Does the frame contain left hand data
		/// </summary>
		public bool HasLeftHand { get; set; }

		/// <summary>
		///  Does the frame contain right hand data, <see cref="RightHandPositions"/>
		/// </summary>
		public bool HasRightHand { get; set; }

		/// <summary>
		/// Does the frame contain facial data, <see cref="FacePositions"/>
		/// </summary>
		public bool HasFace { get; set; }

		/// <summary>
		/// Does the frame contain hip data, <see cref="HipPosition"/>
		/// </summary>
		public bool HasHipPosition { get; set; }

		/// <summary>
		/// Positional pose data, Use Pose.Nodes to index into this correctly
		/// </summary>
		public Vector3[] PosePositions { get; set; }

		/// <summary>
		/// Positional left hand data
		/// </summary>
		public Vector3[] LeftHandPositions { get; set; }

		/// <summary>
		/// Positional right hand data
		/// </summary>
		public Vector3[] RightHandPositions { get; set; }

		/// <summary>
		/// Positional facial data
		/// </summary>
		public Vector3[] FacePositions { get; set; }

		/// <summary>
		/// The position of the hip joint that Mediapipe calculates. This is an absolute world position
		/// </summary>
		public Vector3 HipPosition { get; set; }

		/// <summary>
		/// Does the left had have foot planting
		/// </summary>
		public bool LeftFootContact { get; set; }

		/// <summary>
		/// Does the right foot have foot planting
		/// </summary>
		public bool RightFootContact { get; set; }

		/// <summary>
		/// The rotational data for the Head Bone
		/// </summary>
		public Quaternion HeadRotation { get; set; }

		public override void CopyFrom(ICopyable copyable)
		{
			// Any other frame type makes frame null, and the property reads then throw.
			var frame = copyable as MediaPipeFrame;
			HasPose = frame.HasPose;
			HasLeftHand = frame.HasLeftHand;
			HasRightHand = frame.HasRightHand;
			HasFace = frame.HasFace;
			HasHipPosition = frame.HasHipPosition;
			// A null source array leaves this frame's array untouched, so data from an earlier
			// frame can remain.
			if (frame.PosePositions != null)
			{
				// A new array is allocated whenever the reference differs from the source's, so
				// values are copied rather than shared.
				if (PosePositions == null || PosePositions != frame.PosePositions)
					PosePositions = new Vector3[frame.PosePositions.Length];
				Array.Copy(frame.PosePositions, PosePositions, frame.PosePositions.Length);
			}

			if (frame.LeftHandPositions != null)
			{
				if (LeftHandPositions == null || LeftHandPositions != frame.LeftHandPositions)
					LeftHandPositions = new Vector3[frame.LeftHandPositions.Length];
				Array.Copy(frame.LeftHandPositions, LeftHandPositions, frame.LeftHandPositions.Length);
			}

			if (frame.RightHandPositions != null)
			{
				if (RightHandPositions == null || RightHandPositions != frame.RightHandPositions)
					RightHandPositions = new Vector3[frame.RightHandPositions.Length];
				Array.Copy(frame.RightHandPositions, RightHandPositions, frame.RightHandPositions.Length);
			}

			if (frame.FacePositions != null)
			{
				if (FacePositions == null || FacePositions != frame.FacePositions)
					FacePositions = new Vector3[frame.FacePositions.Length];
				Array.Copy(frame.FacePositions, FacePositions, frame.FacePositions.Length);
			}

			// Value-type fields are copied whatever the Has flags say.
			HipPosition = frame.HipPosition;
			LeftFootContact = frame.LeftFootContact;
			RightFootContact = frame.RightFootContact;
			HeadRotation = frame.HeadRotation;
		}
	}
}
