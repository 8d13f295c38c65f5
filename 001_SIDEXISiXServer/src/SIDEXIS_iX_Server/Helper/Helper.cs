/*
 * Renders each page of a PDF with PdfiumViewer and stacks the pages top to bottom in one bitmap.
 * It also formats the entry assembly's version for display. Both ConvertPdfium overloads render
 * all pages, pass the list to CombineImages, and then dispose the page images, because the
 * combined bitmap has been drawn from them and no longer needs them.
 */
namespace SIDEXIS_iX_Server.Helper
{
	using System;
	using System.Collections.Generic;
	using System.Drawing;
	using System.IO;
	using System.Reflection;
	using PdfiumViewer;

	public class Helper
	{
		public static Bitmap ConvertPdfium(MemoryStream pdfStream)
		{
			using (var document = PdfDocument.Load(pdfStream))
			{
				// The size comes from page 0 only and is doubled, so a 612×792 page renders at
				// 1224×1584 for every page. A document with no pages fails at this index.
				var renderedWidth = Convert.ToInt32(document.PageSizes[0].Width * 2);
				var renderedHeight = Convert.ToInt32(document.PageSizes[0].Height * 2);
				var result = new List<Image>(document.PageCount);
				for (int i = 0; i < document.PageCount; ++i)
				{
					var image = document.Render(i, renderedWidth, renderedHeight, 96, 96, PdfRenderFlags.Transparent);
					result.Add(image);
				}

				var combined = CombineImages(result);
				result.ForEach(image => image.Dispose());
				return combined;
			}
		}

		public static Bitmap ConvertPdfium(string pdfFilename)
		{
			using (var document = PdfDocument.Load(pdfFilename))
			{
				var renderedWidth = Convert.ToInt32(document.PageSizes[0].Width * 2);
				var renderedHeight = Convert.ToInt32(document.PageSizes[0].Height * 2);
				var result = new List<Image>(document.PageCount);
				for (int i = 0; i < document.PageCount; ++i)
				{
					var image = document.Render(i, renderedWidth, renderedHeight, 96, 96, PdfRenderFlags.Transparent);
					result.Add(image);
				}

				var combined = CombineImages(result);
				result.ForEach(image => image.Dispose());
				return combined;
			}
		}

		/// <summary>
		/// Sizes the canvas from the widest and the tallest image, then draws each image at the
		/// top-left corner of its own cell.
		/// </summary>
		public static Bitmap CombineImages(List<Image> images)
		{
			int width = 0;
			int height = 0;

			for (int i = 0; i < images.Count; ++i)
			{
				if (width < images[i].Width)
				{
					width = images[i].Width;
				}

				if (height < images[i].Height)
				{
					height = images[i].Height;
				}
			}

			const int PaddingX = 3;
			const int ColumnCount = 1;

			// With one column, rowCount equals the image count. Three 1224×1584 pages give a 1224
			// by 3*1584+2*3 = 4758 canvas with 3-pixel gaps. An empty list gives a height of -3,
			// which the Bitmap constructor rejects.
			int rowCount = (int)Math.Ceiling(images.Count / (float)ColumnCount);
			int totalWidth = width * ColumnCount + PaddingX * (ColumnCount - 1);
			int totalHeight = height * rowCount + PaddingX * (rowCount - 1);
			var result = new Bitmap(totalWidth, totalHeight);

			using (Graphics graphics = Graphics.FromImage(result))
			{
				// The DimGray fill stays visible in the padding strips and beside any image
				// narrower than the widest one.
				graphics.Clear(Color.DimGray);

				int x = 0;
				int y = 0;
				for (int i = 0; i < images.Count; ++i)
				{
					graphics.DrawImage(images[i], x, y);
					// Since width+3 always reaches totalWidth when there is one column, every
					// image moves to a new row, and y advances one cell height plus the padding.
					x += width + PaddingX;
					if (x >= totalWidth)
					{
						y += height + PaddingX;
						x = 0;
					}
				}
			}

			return result;
		}

		public static string SidexisIxServerVersion()
		{
			// GetEntryAssembly gives the process's startup assembly, so the four version parts
			// shown belong to the host executable, not necessarily to this class's assembly.
			var ver = Assembly.GetEntryAssembly().GetName().Version;
			return $"Sidexis iX {ver.Major}.{ver.Minor}.{ver.Build}.{ver.Revision}";
		}
	}
}
