/*
 * Saves screenshots as JPEG files named 1.jpg, 2.jpg and so on in the current working directory,
 * numbering from 1 for each instance. The size is read once from the device's back buffer at
 * construction. Save() copies the back buffer through a reusable pixel array and texture, while
 * Save(RenderTarget2D) encodes a given target at that same size.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using System.IO;

namespace MultiTerrain.Render
{
	public class ScreenShot : IDisposable
	{
		private int _count;
		private GraphicsDevice _device;
		private int _width, _height;

		private int[] _backBuffer;
		private Texture2D _texture;

		private Rectangle destinationRectangle;

		public ScreenShot(GraphicsDevice dev)
		{
			this._device = dev;

			//do NOT trust res setting in global vars because os shrinks bb size
			// on Vista due to mouse unhiding overlay
			// see http://forums.xna.com/forums/t/18312.aspx for details
			this._width = this._device.PresentationParameters.BackBufferWidth;
			this._height = this._device.PresentationParameters.BackBufferHeight;

			// One int per pixel, e.g. 1280×720 gives 921,600 entries.
			this._backBuffer = new int[this._width * this._height];
			this._texture = new Texture2D(this._device, this._width, this._height, false,
					this._device.PresentationParameters.BackBufferFormat);
		}

		public void Save(RenderTarget2D source)
		{
			this._count++;
			string fs = this._count.ToString();
			//use rendered target and downsample
			Stream stream = File.Create(fs + ".jpg");
			// The target is written at the back buffer's width and height, whatever its own size.
			source.SaveAsJpeg(stream, this._width, this._height);
			stream.Dispose();
		}

		public void Save()
		{
			this._count++;
			string fs = this._count.ToString();
			this._device.GetBackBufferData(this._backBuffer);
			this._texture.SetData(this._backBuffer);
			Stream stream = File.Create(fs + ".jpg");
			this._texture.SaveAsJpeg(stream, this._width, this._height);
			stream.Dispose();
		}

		public void Dispose()
		{
			this._texture.Dispose();
			this._backBuffer = null;
		}
	}
}
