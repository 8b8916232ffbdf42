/*
 * Routes log4net object rendering: exceptions are rendered inside
 * ThreadExtensions.EnUsUICultureAction, and other objects are rendered directly. Both paths use
 * one DefaultRenderer, which is created on first use through an overridable factory.
 */
using System;
using System.IO;
using log4net.ObjectRenderer;
using Calmezo.Connector.Threading;

namespace Calmezo.Connector.log4net.RestRollbar
{
	public class ExceptionRenderer : IObjectRenderer
	{
		private IObjectRenderer defaultRenderer;
		public IObjectRenderer DefaultRenderer
		{
			get
			{
				// Keeps the created renderer in defaultRenderer for later calls.
				return defaultRenderer.IfDefined(r => r, () => defaultRenderer = CreateDefaultRenderer());
			}
		}
		public void RenderObject(RendererMap rendererMap, object obj, TextWriter writer)
		{
			(obj as Exception).IfDefined(e => RenderException(rendererMap, e, writer),
				() => DefaultRenderer.RenderObject(rendererMap, obj, writer));
		}
		public void RenderException(RendererMap rendererMap, Exception exception, TextWriter writer)
		{
			ThreadExtensions.EnUsUICultureAction(() =>
			{
				DefaultRenderer.RenderObject(rendererMap, exception, writer);
			});
		}
		/// <summary>
		/// Subclasses override this to supply their own renderer to the DefaultRenderer getter.
		/// </summary>
		protected virtual IObjectRenderer CreateDefaultRenderer()
		{
			return new DefaultRenderer();
		}
	}
}
