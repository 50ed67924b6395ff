using Sce.PlayStation.Core.Graphics;

namespace UnityShim
{
	public class VertBuffer
	{
		VertexBuffer m_sceVertexBuffer;
		public VertexBuffer sceVertexBuffer
		{
			get { return m_sceVertexBuffer; }
			set { m_sceVertexBuffer = value; }
		}
		public VertBuffer(int vertexCount, params VertexFormat[] formats)
		{
			m_sceVertexBuffer = new VertexBuffer(vertexCount, formats);
		}
		
		/// <summary>
		/// The finalizer runs DoDispose on the finalizer thread, and Dispose can run it first; the
		/// null check makes a second call do nothing.
		/// </summary>
		~VertBuffer()
		{
			DoDispose();
		}
		public void Dispose()
		{
			DoDispose();
		}
		
		public static void FlushDeleted()
		{
		}
		
		protected virtual void DoDispose()
		{
			if(m_sceVertexBuffer != null)
			{
				m_sceVertexBuffer.Dispose();
				m_sceVertexBuffer = null;
			}
		}
	}
}
