/*
 * Maps a pixel in a drone camera image to a ground latitude and longitude. The factory picks a
 * translator by camera ID, and the abstract base holds the image size and the degree and radian
 * helpers. The ANAFI translator does the work: it shifts the pixel to image-centred coordinates
 * and rotates that ray by the camera's course and pitch. It then scales the ray until it drops the
 * camera's altitude to zero and adds the resulting offsets to the camera's UTM position before
 * converting back.
 */
using System;
using MathNet.Numerics.LinearAlgebra;
using CoordinateSharp;
using NLog;


namespace melneMex
{
    public class priverio_Camera_ImgPixelTrans_Factory
    {
        public static priverio_Camera_ImgPixelTrans GetTranslator(String CameraID)
        {
            // Matching is exact and case-sensitive; any other ID, including null, yields null, so
            // callers must check the result.
            switch (CameraID)
            {
                case "ARDUCAM":
                    return new PRIVERIO_ARDUCAM_ImgPixelTrans();
                case "ANAFI":
                    return new priverio_ANAFI_ImgPixelTrans();
                default:
                    return null;
            }
        }

    }

    public abstract class priverio_Camera_ImgPixelTrans
    {
        private Logger log = LogManager.GetCurrentClassLogger();

        /* Image Info about the Camera */
        public int ImageWidth { get; private set; }
        public int ImageHeight { get; private set; }
        public string Name { get; private set; }

        /// <summary>
        /// Width and Height are only recorded here; the ANAFI subclass checks its pixel bounds
        /// against its own literal values.
        /// </summary>
        protected priverio_Camera_ImgPixelTrans(String CameraID, int Width, int Height)
        {
            this.ImageWidth = Width;
            this.ImageHeight = Height;
            this.Name = CameraID;
        }

        abstract public mavnetPosition TranslatePixelToPosition(mavnetImagePosition CameraPos, double u, double v);

        /// <summary>
        /// For example, 90 degrees gives π/2 ≈ 1.5708 radians; ConvertRadiansToDegrees is the
        /// inverse.
        /// </summary>
        public static double ConvertDegreesToRadians(double degrees)
        {
            return (Math.PI / 180) * degrees;
        }
        public static double ConvertRadiansToDegrees(double radians)
        {
            return (180 / Math.PI) * radians;
        }

        /// <summary>
        /// Accepts any position, including null.
        /// </summary>
        public static bool IsImageValid(mavnetImagePosition CameraPos)
        {
            return true;
        }

    }

    /* Camera Image Class for:  ANAFI */
    public class priverio_ANAFI_ImgPixelTrans : priverio_Camera_ImgPixelTrans
    {
        Logger log = LogManager.GetCurrentClassLogger();
        /* Constructor */
        public priverio_ANAFI_ImgPixelTrans() : base("ANAFI_4608x3456", 4608, 3456)
        {
        }

        override public mavnetPosition TranslatePixelToPosition(mavnetImagePosition CameraPos, double u, double v)
        {
            try
            {
                log.Debug("CameraPos: {0}", CameraPos?.ToString());
                log.Debug("PixelPosition of result u:{0} v:{1}", u, v);

                /* Sanity Checks */
                if ( (Double.IsNaN(u)) || (u < 0) || (u > 4608)) { throw new ArgumentException("priverio_ANAFI_ImgPixelTrans: u is invalid", "u"); }
                // Pixels are accepted on [0, 4608] by [0, 3456], both ends included; altitude must
                // be non-negative, and NaN in any field used is rejected. All these failures reach
                // the catch below, which logs and rethrows.
                if ( (Double.IsNaN(v)) || (v < 0) || (v > 3456)) { throw new ArgumentException("priverio_ANAFI_ImgPixelTrans: v is invalid", "v"); }
                if (CameraPos == null) { throw new ArgumentNullException("CameraPos", "priverio_ANAFI_ImgPixelTrans: CameraPos is NULL"); }
                if ( (Double.IsNaN(CameraPos.Altitude)) || (CameraPos.Altitude < 0) ) { throw new ArgumentException("priverio_ANAFI_ImgPixelTrans: CameraPos.Altitude is invalid", "CameraPos.Altitude"); }
                if ( (Double.IsNaN(CameraPos.lat))) { throw new ArgumentException("priverio_ANAFI_ImgPixelTrans: CameraPos.lat is invalid", "CameraPos.lat"); }
                if ( (Double.IsNaN(CameraPos.lon))) { throw new ArgumentException("priverio_ANAFI_ImgPixelTrans: CameraPos.lon is invalid", "CameraPos.lon"); }
                if ( (Double.IsNaN(CameraPos.Pitch))) { throw new ArgumentException("priverio_ANAFI_ImgPixelTrans: CameraPos.Pitch is invalid", "CameraPos.Pitch"); }
                if ( (Double.IsNaN(CameraPos.Roll))) { throw new ArgumentException("priverio_ANAFI_ImgPixelTrans: CameraPos.Roll is invalid", "CameraPos.Roll"); }
                if ( (Double.IsNaN(CameraPos.Course))) { throw new ArgumentException("priverio_ANAFI_ImgPixelTrans: CameraPos.Course is invalid", "CameraPos.Course"); }

                /* For this work, Camera image array is set with upper left 0,0  and lower right width, height
                 * But the way we'll calculate distance from center wants positive and negative coordinates 
                 * from the center of the image.
                 * So one setting will be to the center of the width and height  */
                var FocalLength = 2988.0d;
                // The centres are half of the 4608 x 3456 image size; FocalLength is used in the
                // same units as the pixel offsets, as the depth of the ray.
                var ImageWidthCenter = 2304.0d;
                var ImageHeightCenter = 1728.0d;

                /* Camera Metadata */
                double CameraHeight = CameraPos.Altitude;
                double CameraLat = CameraPos.lat;
                double CameraLong = CameraPos.lon;
                double CameraPitch = priverio_Camera_ImgPixelTrans.ConvertDegreesToRadians(CameraPos.Pitch);
                double CameraCourse = priverio_Camera_ImgPixelTrans.ConvertDegreesToRadians(CameraPos.Course);
                // A fixed 90 degrees is added to pitch in every rotation term, so a pitch of -90
                // makes the combined angle 0.
                double cam_x_angle = priverio_Camera_ImgPixelTrans.ConvertDegreesToRadians(90);

                /* Change the 0 Center point of the pixel position from (0,0) or upper left hand corner to the center of the array */
                double a = (u - ImageWidthCenter);
                // b is flipped so rows above the centre are positive: v=0 gives b=1728 and v=3456
                // gives b=-1728.
                double b = (ImageHeightCenter - v);

                /* Format algorithym with Mathnet Matrix for calculations */

                /* A Matrix of rotation angles */
                Matrix<double> A = Matrix<double>.Build.Dense(3, 3, 0);

                /* Elevemnt A[0,0] */
                A[0, 0] = Math.Cos(CameraCourse);
                // Worked case: with course 0 and pitch -90, A is the identity, so V equals L. With
                // course 0 and pitch 0, A maps L to V=(a, 2988, b), so the centre pixel has
                // V[2,0]=0 and lambda is rejected.
                A[1, 0] = Math.Cos(CameraPitch + cam_x_angle) * Math.Sin(CameraCourse);
                A[2, 0] = (-1) * Math.Sin(CameraPitch + cam_x_angle) * Math.Sin(CameraCourse);
                Console.WriteLine("A Matrix[0,0]: {0}, {1}, {2}", A[0, 0], A[1, 0], A[2, 0]);

                /* Element A[0,1] */
                A[0, 1] = (-1) * Math.Sin(CameraCourse);
                A[1, 1] = Math.Cos(CameraPitch + cam_x_angle) * Math.Cos(CameraCourse);
                A[2, 1] = (-1) * Math.Sin(CameraPitch + cam_x_angle) * Math.Cos(CameraCourse);
                Console.WriteLine("A Matrix[0,1]: {0}, {1}, {2}", A[0, 1], A[1, 1], A[2, 1]);

                /* Element A[0,2] */
                A[0, 2] = 0;
                A[1, 2] = Math.Sin(CameraPitch + cam_x_angle);
                A[2, 2] = Math.Cos(CameraPitch + cam_x_angle);
                Console.WriteLine("A Matrix[0,2]: {0}, {1}, {2}", A[0, 2], A[1, 2], A[2, 2]);

                /* CoordinateSharp to convert Lat/Long to UTM (a,b) */
                var CameraUTM = new Coordinate(CameraPos.lat, CameraPos.lon, CameraPos.UTCTime).UTM;
                // The lambda-scaled offsets carry Altitude's unit and are added straight to
                // easting and northing, which are metres.
                var CameraUTM_Easting = CameraUTM.Easting;
                var CameraUTM_Northing = CameraUTM.Northing;
                Console.WriteLine("Camera UTM (Easting, Northing): {0}, {1}", CameraUTM_Easting, CameraUTM_Northing);

                /* L Vector of pixel and angle values */
                Matrix<double> L = Matrix<double>.Build.Dense(3, 1, 0);
                L[0, 0] = a;
                L[1, 0] = b;
                L[2, 0] = (-1) * FocalLength;
                Console.WriteLine("L Matrix: {0}, {1}, {2}", L[0, 0], L[1, 0], L[2, 0]);

                /* V Vector*/
                Matrix<double> V = (A.Transpose()) * L;
                Console.WriteLine("V Matrix[0,0]: {0}, {1}, {2}", V[0, 0], V[1, 0], V[2, 0]);

                /* Calculate Lamda : Scale Fractional factor for estimating line on the ground 
                 * and correcting it to the right length */
                Double lam = ((-1) * CameraHeight) / V[2, 0];
                // Lambda stretches V so that the camera height plus lambda times V[2,0] reaches 0,
                // the ground. For example, with pitch -90, course 0, altitude 100 and pixel
                // u=3798, v=1728, V is (1494, 0, -2988) and lambda is 100/2988, giving 50 east and
                // 0 north of the camera. V[2,0]=0 gives an infinite or NaN lambda and throws.
                if ( (Double.IsNaN(lam)) || (Double.IsInfinity(lam)) )
                {
                    throw new System.ArgumentOutOfRangeException("lambda");
                }
                Console.WriteLine("Lambda: {0} E:{1} V[2,0]:{2}", lam, CameraHeight, V[2, 0]);


                // The camera's zones are reused, so the target is computed in the camera's UTM
                // zone; the returned Altitude is 0 because lambda projects onto that ground plane.
                CoordinateSharp.Coordinate target_gps = UniversalTransverseMercator.ConvertUTMtoLatLong(
                   new UniversalTransverseMercator(
                       CameraUTM.LatZone,
                       CameraUTM.LongZone,
                       CameraUTM.Easting + (lam * V[0, 0]),
                       CameraUTM.Northing + (lam * V[1, 0])));

                /* Results */
                return new mavnetPosition()
                {
                    Latitude = target_gps.Latitude.DecimalDegree,
                    Longitude = target_gps.Longitude.DecimalDegree,
                    Altitude = 0 
                };

            }
            catch (Exception e)
            {
                // Validation and lambda errors are logged and rethrown unchanged, so callers
                // receive the original exception type.
                log.Error("Re-throwing Unhandled {0} in TranslatePixelToPosition(Anafi). {1}", e.GetType(), e.Message);
                throw;
            }
        }
    }
}
