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
		/// As with Texture, the native buffer is freed only on an explicit Dispose, never from the
		/// finalizer thread, which is outside the graphics context.
		/// </summary>
		~VertBuffer()
		{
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
