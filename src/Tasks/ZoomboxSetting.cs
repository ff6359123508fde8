using System;
using ThermoScientific.RAFA;

namespace RAFA.Tasks
{
    public struct ZoomboxSetting
    {
        /// <summary>
        /// A number from 0-1 representing the zoom level.
        /// </summary>
        public float Zoom;
        /// <summary>
        /// The horizontal position of the scan center within the field. Measured in pixels.
        /// </summary>
        public uint OffsetX;
        /// <summary>
        /// The vertical position of the scan center within the field. Meansure in pixels.
        /// </summary>
        public uint OffsetY;

        /// <summary>
        /// Attempts to calculate the zoombox settings given the point at which the user wishes to scan.
        /// </summary>
        /// <param name="x">A number representing a micrometer distance away from the center of the current field in the horizontal direction.</param>
        /// <param name="y">A number representing a micrometer distance away from the center of the current field in the vertical direction.</param>
        /// <param name="size">The dimensions the user wishes to scan. Measured in micrometers.</param>
        /// <param name="fieldSize">The size of the field, represents the micrometer distance from edge to edge.</param>
        /// <param name="fieldResolution">The resolution of the image, given in pixels. Usually 1024, 2048, 4096, 8192, etc.</param>
        /// <returns>A nullable type representing the ZoomboxSetting if the scan was a success, null on failure.</returns>
        public static ZoomboxSetting? CalculateZoombox(float x, float y, float size, float fieldSize, uint fieldResolution)
        {
            // Calculate where on the field we want to intended to scan.
            float posX = (x / fieldSize) * fieldResolution + (fieldResolution / 2);  // ( x / fieldSize ) * fieldResolution + ( fieldResolution / 2 )
            // Example: x = 10, fieldSize = 100 and fieldResolution = 1024 give 0.1 * 1024 + 512 =
            // 614.4, which rounds to 614.
            float posY = (y / fieldSize) * fieldResolution + (fieldResolution / 2);
            // Calculate the zoom needed for our purposes
            float zoom = size / fieldSize;
            // Round the physical integers.
            uint offX = (uint)Math.Round(posX);
            uint offY = (uint)Math.Round(posY);
            // The size we want to scan is double the zoom in resolution *scaled by zoom* /2
            int scanSize = (int)Math.Ceiling((zoom * fieldResolution) / 2f);

            // Here uint minus int is evaluated as long, so the difference can go below zero. The
            // box must fit within 0..fieldResolution, and touching an edge passes. For example,
            // 614 ± 103 spans 511 to 717.
            if (offX - scanSize < 0 || offY - scanSize < 0 || offX + scanSize > fieldResolution || offY + scanSize > fieldResolution)
                return (null);

            // Passing the check needs 2 * scanSize <= fieldResolution, so a returned Zoom never
            // exceeds 1.
            return new ZoomboxSetting()
            {
                Zoom = zoom,
                OffsetX = offX,
                OffsetY = offY
            };
        }
    }
}
