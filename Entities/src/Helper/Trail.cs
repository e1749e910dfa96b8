/*
 * Keeps recent positions in a fixed ring buffer, each packed with a weight in W, and draws them as
 * line segments colored between two colors by the segment's average weight.
 */
using EntityTypes;
using Entities.Persistence;
using EntityTypes.Color;
using System.Numerics;
using EntityMathematics.Extensions;

namespace Entities.Helper {
	public class Trail {
		Vector4[] _buffer;

		int _index;
		int _fill;

		public void Add(Vector3 position) {
			Add(position, 1f);
		}

		public void Add(Vector3 position, float value) {
			_index++;
			// _fill trails _index by one until the first wrap, then stays at the buffer's last
			// slot.
			if (_fill < _index) _fill = _index - 1;
			if (_index > _buffer.Length - 1) _index = 0;
			_buffer[_index] = new Vector4(position.X, position.Y, position.Z, value);
		}

		public Vector3 Last() {
			if (_index >= 0) return _buffer[_index].GetVector3();
			return _buffer[_buffer.Length - 1].GetVector3();
		}

		void DrawLineColor(Vector4 from, Vector4 to, Color color1, Color color2) {
			EntitiesGizmo.DrawLine("", from.GetVector3(), to.GetVector3(), Color.LerpHSL(color1, color2, 0.5f * (from.W + to.W)));
		}

		public void Draw(Color color) => Draw(color, color);

		public void Draw(Color color, Color SecondColor) {
			for (int i = 0; i < _index; i++) {
				DrawLineColor(_buffer[i + 1], _buffer[i], color, SecondColor);
			}

			for (int i = _index + 1; i < _fill; i++) {
				DrawLineColor(_buffer[i + 1], _buffer[i], color, SecondColor);
			}

			// Once wrapped, joins slot 0 to the last slot; the seam between the newest and oldest
			// point is left out by both loops.
			if (_fill + 1 == _buffer.Length && _index < _fill) {
				DrawLineColor(_buffer[0], _buffer[_fill], color, SecondColor);
			}
		}

		public Trail(int bufferSize = 100) {
			_buffer = new Vector4[bufferSize];
			_index = -1;
		}
	}
}
