/*
 * Collects a frame's draw calls and issues them in one pass. Each Render overload takes a pooled
 * request, fills it, bakes zValue into its transform and files it by material.opaque. Flush sorts
 * opaque requests ascending by zValue plus fakeZValue and translucent requests descending. It
 * begins a material pass only when the material changes, draws each request and returns it to
 * POOL, then clears both lists. The lists and the pool are static, so every Render call adds to
 * the batch that the next Flush drains.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;

namespace UnityShim
{

    public class RenderRequest
    {
        /// <summary>
        /// Creates MAX_RENDER_REQUESTS (200) requests up front, in a list sized for
        /// INITIAL_RENDER_REQUESTS (100). If the pool runs dry, GetObject allocates more, and Flush
        /// returns every queued request.
        /// </summary>
        public static ObjectPool<RenderRequest> POOL = new ObjectPool<RenderRequest>(INITIAL_RENDER_REQUESTS,MAX_RENDER_REQUESTS);

        private const int INITIAL_RENDER_REQUESTS = 100; // initial size ie every frame we will need 100 render requests;
        private const int MAX_RENDER_REQUESTS = 200;	// largest required render requets per frame; 
		private static List<RenderRequest> ms_opaqueList = new List<RenderRequest>(MAX_RENDER_REQUESTS);
		private static List<RenderRequest> ms_translucentList = new List<RenderRequest>(MAX_RENDER_REQUESTS);

		private static readonly OpaqueSort ms_opaqueSort = new OpaqueSort();
		private static readonly TranslucentSort ms_translucentSort = new TranslucentSort();
		
		private DrawMode primType;
		private VertexBuffer vertexBuffer;
		private int startOffset;
		private int count;
		private float zValue;
		private float fakeZValue;
		private Material material;
		private Matrix4 m_transform;
		/// <summary>
		/// Each M4k gets zValue times M3k added, e.g. M33 1, M43 0 and zValue 5 give M43 5. For
		/// vertices multiplied as x*M1k + y*M2k + z*M3k + M4k, this equals adding zValue to z. The
		/// setter reads zValue, so zValue must be assigned first, as every Render overload does.
		/// </summary>
		private Matrix4 transform {
			set{
				m_transform = value;
				m_transform.M41 += m_transform.M31*zValue;
				m_transform.M42 += m_transform.M32*zValue;
				m_transform.M43 += m_transform.M33*zValue;
				m_transform.M44 += m_transform.M34*zValue;
			}
		}
		
		private class OpaqueSort : IComparer<RenderRequest>
		{
	        /// <summary>
	        /// Sorts ascending by zValue+fakeZValue. fakeZValue moves a request in the order
	        /// without shifting its geometry, because the transform setter uses only zValue.
	        /// </summary>
	        public int Compare(RenderRequest x, RenderRequest y)
	        {
	            if (x.zValue+x.fakeZValue < (y.zValue+y.fakeZValue))
	            {
	                return -1;
	            }
	            if (x.zValue+x.fakeZValue > (y.zValue+y.fakeZValue))
	            {
	                return 1;
	            }

	            return 0;
	        }
		}

		private class TranslucentSort : IComparer<RenderRequest>
		{
	        /// <summary>
	        /// Sorts descending by the same key, the reverse of OpaqueSort.
	        /// </summary>
	        public int Compare(RenderRequest x, RenderRequest y)
	        {
	            if (x.zValue+x.fakeZValue > (y.zValue+y.fakeZValue))
	            {
	                return -1;
	            }
	            if (x.zValue+x.fakeZValue < (y.zValue+y.fakeZValue))
	            {
	                return 1;
	            }

	            return 0;
	        }
		}
        
		public static void Render(DrawMode primType, VertexBuffer vertexBuffer, int startOffset, int count, float zValue, Material material)
		{
			RenderRequest request = POOL.GetObject();

            request.primType = primType;
            request.vertexBuffer = vertexBuffer;
            request.startOffset = startOffset;
            request.count = count;
            request.zValue = zValue;
			request.material = material;
			// fakeZValue is reset because pooled requests keep the values from their previous use.
			request.fakeZValue = 0.0f;
			request.transform = GL.current;
			
			if (material.opaque) {
				ms_opaqueList.Add(request);
			}
			else {
				ms_translucentList.Add(request);
			}
		}

		public static void Render(DrawMode primType, VertexBuffer vertexBuffer, int startOffset, int count, float zValue, Material material, ref Matrix4 modelToScreen) 
		{
			RenderRequest request = POOL.GetObject();

            request.primType = primType;
            request.vertexBuffer = vertexBuffer;
            request.startOffset = startOffset;
            request.count = count;
            request.zValue = zValue;
			request.material = material;
			request.fakeZValue = 0.0f;
			request.transform = modelToScreen;

			if (material.opaque) {
				ms_opaqueList.Add(request);
			}
			else {
				ms_translucentList.Add(request);
			}

		}

        public static void Render(DrawMode primType, VertexBuffer vertexBuffer, int startOffset, int count, float zValue, float fakeZVal, Material material, ref Matrix4 modelToScreen)
		{
			RenderRequest request = POOL.GetObject();

            request.primType = primType;
            request.vertexBuffer = vertexBuffer;
            request.startOffset = startOffset;
            request.count = count;
            request.zValue = zValue;
            request.fakeZValue = fakeZVal;
			request.material = material;
			request.transform = modelToScreen;

			if (material.opaque) {
				ms_opaqueList.Add(request);
			}
			else {
				ms_translucentList.Add(request);
			}
		}

		public static void Flush()
		{
			FontRenderer.instance.Flush();

			// List.Sort is not stable, so requests with equal sort keys can be drawn in either
			// order.
			ms_opaqueList.Sort(ms_opaqueSort);
			ms_translucentList.Sort(ms_translucentSort);

			Material currentMaterial = null;

			// Consecutive requests with the same material share one pass, and only the shader
			// transform is updated between them.
			foreach (RenderRequest request in ms_opaqueList) {
				if (request.material != currentMaterial) {
					if (currentMaterial != null) {
						currentMaterial.EndPass();
						currentMaterial = null;
					}
					currentMaterial = request.material;
					currentMaterial.BeginPass(ref request.m_transform);
				} else {
					currentMaterial.shader.SetTransform(ref request.m_transform);
				}
				
				request.render();
				POOL.ReturnObject(request);
			}

			foreach (RenderRequest request in  ms_translucentList) {
				if (request.material != currentMaterial) {
					if (currentMaterial != null) {
						currentMaterial.EndPass();
						currentMaterial = null;
					}
					currentMaterial = request.material;

					currentMaterial.BeginPass(ref request.m_transform);
				} else {
					currentMaterial.shader.SetTransform(ref request.m_transform);
				}

				request.render();
				POOL.ReturnObject(request);
			}

			// Closes the pass left open by the last request drawn, if either list held any
			// requests.
			if (currentMaterial != null) {
				currentMaterial.EndPass();
				currentMaterial = null;
			}
			ms_opaqueList.Clear();
			ms_translucentList.Clear();

		}

		void render()
		{
            // The buffer is bound to slot 0 for the draw only and unbound afterwards, so it is not
            // left bound for later code.
            GraphicsSystem.context.SetVertexBuffer(0, vertexBuffer);
            Performance.instance.AddDrawCall();

			if (Material.debug) {
				Debug.Log( string.Format("Draw arrays - {0}, {1}->{2} / {3}",primType.ToString(),startOffset,startOffset+count,vertexBuffer.VertexCount));
			}

            GraphicsSystem.context.DrawArrays(primType, startOffset, count);
            GraphicsSystem.context.SetVertexBuffer(0,null);
		}

		
	
	}
}
