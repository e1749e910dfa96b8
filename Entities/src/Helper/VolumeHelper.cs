/*
 * Draws a Volume's cells as debug gizmos: spheres, wire boxes or pivots. Each drawer walks every
 * cell, skips those below a clamped threshold, and colors the rest by blending two colors in HSL
 * by the cell value; DrawVolume picks the drawer from a VolumeDrawType.
 */
using System;
using System.Numerics;
using Entities.Persistence;
using Entities.Volumes;
using EntityTypes.Color;
using EntityMathematics.Extensions;
using Entities.Persistence;

namespace Entities.Helper
{
	public static class VolumeHelper {
		const float VOLUME_TRESHOLD_MIN = 0.01f;
		public static void DrawVolume(this Volume volume, Matrix4x4 matrix, Color colorMin, Color colorMax, float threshold, VolumeDrawType drawType) {
			switch (drawType) {
				case VolumeDrawType.SPHERES:
					DrawSpheres(volume, matrix, colorMin, colorMax, threshold);
					break;

				case VolumeDrawType.CUBES:
					DrawCubes(volume, matrix, colorMin, colorMax, threshold);
					break;

				case VolumeDrawType.GRID:
					DrawGrid(volume, matrix, colorMin, colorMax, threshold);
					break;

				default:
					// Any unlisted draw type throws.
					throw new NotSupportedException(drawType.ToString());
			}
		}

		public static void DrawSpheres(this Volume volume, Matrix4x4 matrix, Color colorMin, Color colorMax, float threshold) {
			float sphereSize = volume.GetCellSize().X / 2;
			// Thresholds are clamped to [0.01, 1], so a threshold of 0 still skips cells below
			// 0.01.
			threshold = Math.Clamp(threshold, VOLUME_TRESHOLD_MIN, 1.0f);
			for (int i = 0; i < volume.GetLength(); i++) {
				float value = volume.GetValue(i);
				if (value < threshold) continue;

				Vector3 position = volume.GetPosition(i);
				Vector3 transformedPosition = matrix.MultiplyPoint(position);
				// Radius grows with the square of the value: value 0.5 and cell width 0.2 give
				// 0.25 × 0.1 = 0.025.
				EntitiesGizmo.DrawSphere(i.ToString(), transformedPosition, (float)Math.Pow(value, 2) * sphereSize, (Vector4)Color.LerpHSL(colorMin, colorMax, value));
			}
		}

		public static void DrawCubes(this Volume volume, Matrix4x4 matrix, Color colorMin, Color colorMax, float threshold) {
			Vector3 size = volume.GetCellSize();
			threshold = Math.Clamp(threshold, VOLUME_TRESHOLD_MIN, 1.0f);
			for (int i = 0; i < volume.GetLength(); i++) {
				float value = volume.GetValue(i);
				if (value < threshold) continue;

				Vector3 position = volume.GetPosition(i);
				// Unlike the other drawers, the position is not transformed here; the matrix is
				// passed to DrawWireBox instead.
				EntityGizmoShapes.DrawWireBox(i.ToString(), matrix, position, size, Color.LerpHSL(colorMin, colorMax, value));
			}
		}

		public static void DrawGrid(this Volume volume, Matrix4x4 matrix, Color colorMin, Color colorMax, float threshold) {
			var size = volume.GetCellSize();
			float pivotSize = size.X;
			threshold = Math.Clamp(threshold, VOLUME_TRESHOLD_MIN, 1.0f);
			for (int i = 0; i < volume.GetLength(); i++) {
				float value = volume.GetValue(i);
				if (value < threshold) continue;

				Vector3 position = volume.GetPosition(i);
				Vector3 transformedPosition = matrix.MultiplyPoint(position);
				Quaternion rotation = matrix.GetQuaternion();
				// Each pivot uses the matrix rotation at the transformed cell position, sized by
				// the cell's X extent.
				EntityGizmoShapes.Pivot("+", transformedPosition.ComposeMatrix(rotation), pivotSize, (Vector4)Color.LerpHSL(colorMin, colorMax, value));
			}
		}
	}
}
