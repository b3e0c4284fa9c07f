/*
 * Walks a view tree and draws each visible view into a DrawingContext, keeping a stack of absolute
 * clip rectangles so views outside the current clip, or judged clean by IsRectDirty, are skipped
 * with their subviews. RenderView recurses over subviews in z-order, pushing a canvas state and a
 * clip entry per drawn view and popping both before returning.
 */
using System;
using System.Collections.Generic;

namespace GuiKit.Composited
{
	public partial class RenderContext : IDisposable
	{
		/// <summary>
		/// The default treats every rectangle as dirty, so everything is drawn.
		/// </summary>
		public Func<Rectangle, bool> IsRectDirty = (arg) => true;
		Rectangle absoluteClipRect;
		Rectangle absoluteClipRectForBatchOps;
		DrawingContext skCtx;
		
		sealed class SavedClip
		{
			public Rectangle previousFrame;
			public Rectangle previousClip;
		}
		
		Stack<SavedClip> saveStack = new Stack<SavedClip>();
		
		public RenderContext(DrawingContext drawingContext, Rectangle frame)
		{
			skCtx = drawingContext;

			absoluteClipRect = frame;
			absoluteClipRectForBatchOps = frame;
		}
		
		public void Dispose()
		{
			skCtx = null;
			FreeRasterCache();
		}
		
		public DrawingContext DrawingContext
		{
			get { return skCtx; }
		}
		
		/// <summary>
		/// Intersects the host-space rect with the current clip; on an empty or clean result it
		/// returns false and pushes nothing, otherwise the caller must balance it with
		/// RestoreClipRect.
		/// </summary>
		bool SaveClipRectAndIntersect(Rectangle absClipRect)
		{
			var oapc = absClipRect;
			if(!oapc.Intersect(absoluteClipRectForBatchOps))
				return false;
			
			if(!IsRectDirty(oapc))
				return false;
			
			saveStack.Push(new SavedClip {previousFrame = absoluteClipRect, previousClip = absoluteClipRectForBatchOps});
			absoluteClipRect = absClipRect;
			absoluteClipRectForBatchOps = oapc;
			return true;
		}
		
		void RestoreClipRect()
		{
			var rect = saveStack.Pop();
			absoluteClipRect = rect.previousFrame;
			absoluteClipRectForBatchOps = rect.previousClip;
		}
		
		internal void RenderView(View view, RenderPass mode)
		{
			if(view.Visible == false)
				return;
			
			bool mustDrawSelf;
			bool mustRasterize = false;
			mustDrawSelf = false;
			
			// Default pass: a Rasterized view is drawn as a bitmap and its subtree walked in
			// Raster mode. Composited pass draws the view and walks children in Rasterized mode,
			// where only Composited views draw. Raster pass draws non-Default views and skips
			// subtrees with nothing unrasterized.
			switch(mode)
			{
				case RenderPass.Default:
					mustRasterize = view.ResolvedRenderMode == RenderMode.Rasterized;
					mustDrawSelf = !mustRasterize;
					mode = mustRasterize ? RenderPass.Raster : RenderPass.Default;
					break;
					
				case RenderPass.Composited:
					mustDrawSelf = true;
					mode = RenderPass.Rasterized;
					break;

				case RenderPass.Rasterized:
					mustDrawSelf = view.ResolvedRenderMode == RenderMode.Composited;
					if(!mustDrawSelf)
						return;
					break;

				case RenderPass.Raster:
					mustDrawSelf = view.ResolvedRenderMode != RenderMode.Default;
					if(!mustDrawSelf && !view.HasUnrasterizedSubViews)
						return;
					break;
			}

			var absFrame = view.PixelAlignedFrame;
			if(!SaveClipRectAndIntersect(view.Superview == null ? absFrame : view.Superview.ToHost(absFrame)))
				return;
			
			if(mustRasterize == true)
			{
				var rasterCanvas = view.Rasterize(this);
				if(rasterCanvas != null)
					skCtx.DrawBitmap(rasterCanvas, absFrame, new Rectangle(Vector.Zero, rasterCanvas.PixelSize), 1.0f);
			}
			
			skCtx.Save();

			// Canvas transforms nest through Save, so the frame in parent coordinates is used
			// here, while the clip bookkeeping uses host coordinates.
			skCtx.Translate(absFrame.TopLeft);
			skCtx.Scale(view.ContentScale);
			skCtx.Translate(view.TotalContentOffset);

			if(view.ShouldClip == true)
				skCtx.ClipRect(view.AlignToPixel(view.Bounds));

			if(mustDrawSelf == true)
			{
				view.DrawView(skCtx);
			}
			
			var currentSubViews = view.SubViewsByZOrder;
			
			for(int i = 0; i < currentSubViews.Count; i++)
			{
				var subview = currentSubViews[i];
				if(subview.Visible)
					RenderView(subview, mode);
			}

			skCtx.Restore();
			RestoreClipRect();
		}
		
		void FreeRasterCache()
		{
		}
	}
}
