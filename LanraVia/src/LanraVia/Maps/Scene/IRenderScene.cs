namespace LanraVia.Maps.Scene
{
    using LanraVia.Qmv;

    /// <summary>
    /// Implementation for scene rendering.
    /// </summary>
    public interface IRenderScene
    {
        /// <summary>
        /// Gets or sets the lineSizeFactor.
        /// </summary>
        float LineSizeFactor { get; set; }

        /// <summary>
        /// Clear the scene.
        /// </summary>
        void Clear();

        /// <summary>
        /// Set the background color.
        /// </summary>
        /// <param name="argb">color in argb.</param>
        void SetBackColor(int argb);

        /// <summary>
        ///  Render scene to bitmap.
        /// </summary>
        /// <param name="width">width of bitmap.</param>
        /// <param name="height">height of bitmap.</param>
        /// <param name="_vmapsettings">vecmap settings.</param>
        /// <returns>bitmap.</returns>
        byte[] GetBitmap(int width, int height, VecmapSettings _vmapsettings);

        /// <summary>
        /// Draws an element to the scene.
        /// </summary>
        /// <param name="draworder">vecmap draworder.</param>
        /// <param name="x">x coordinate array.</param>
        /// <param name="y">y coordinate array.</param>
        /// <param name="style">vecmap style.</param>
        /// <param name="label">label.</param>
        /// <param name="outerinneridx">Polygon: index of ring starts. The first and last item must equal 0 and arraylength.</param>
        void AddElement(int draworder, float[] x, float[] y, SingleStyle style, string label, int[] outerinneridx);

    }
}
