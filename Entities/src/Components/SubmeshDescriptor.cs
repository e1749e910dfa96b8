/*
 * Describes one submesh as a run of indexCount indices starting at indexStart with a topology; the
 * constructor sets those and leaves baseVertex, firstVertex and vertexCount at zero.
 */
namespace Entities.Components
{
	public struct SubmeshDescriptor
	{
		public SubmeshDescriptor (int indexStart, int indexCount, MeshTopology topology)
		{
			this.indexCount  = indexCount;
			this.indexStart  = indexStart;
			this.topology    = topology;
			baseVertex       = 0;
			firstVertex      = 0;
			vertexCount      = 0;
		}

		public int          baseVertex;
		public int          firstVertex;
		public int          indexCount;
		public int          indexStart;
		public MeshTopology topology;
		public int          vertexCount;
	}
}
