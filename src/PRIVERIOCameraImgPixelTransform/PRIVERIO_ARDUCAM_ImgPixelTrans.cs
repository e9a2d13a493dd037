/*
 * Maps a pixel in a 1920x1080 frame to a ground latitude and longitude from the camera's position
 * and attitude. The pixel becomes a ray from the lens, rotated by a fixed mount matrix and a
 * matrix built from pitch, roll and course, then scaled until it has dropped by the camera's
 * altitude. The resulting east and north offset is added to the camera's UTM position and
 * converted back to latitude and longitude. Invalid input throws, and every exception is logged
 * and rethrown.
 */
using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra.Factorization;
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using NLog;
using System;
namespace melneMex
{
    public class PRIVERIO_ARDUCAM_ImgPixelTrans : priverio_Camera_ImgPixelTrans
    {
        Logger log = LogManager.GetCurrentClassLogger();

        public PRIVERIO_ARDUCAM_ImgPixelTrans() : base("ARDUCAM_1920x1080", 1920, 1080)
        {
        }

        /// <summary>
        /// Bounds are inclusive: u from 0 to 1920 and v from 0 to 1080 pass, altitude must be zero
        /// or more, and for the angles and coordinates only NaN is rejected.
        /// </summary>
        public override mavnetPosition TranslatePixelToPosition(mavnetImagePosition CameraPos, double u , double v)
        {
            try
            {
                log.Debug("TranslatePixelToPosition CameraPos: {0}", CameraPos?.ToString());
                log.Debug("TranslatePixelToPosition PixPosition - {0} {1}", u, v);

                //////////////////////////////////////////////////////////////////////////////////
                /////////////////////////////////////
                // Parameter Checking
                ///////////////////////////////////
                if (double.IsNaN(u) || (u < 0) || u > 1920)
                {
                    throw new ArgumentException(message: "PRIVERIOImgPixelTrans: u is invalid", paramName: "u");
                }

                if (double.IsNaN(v) || (v < 0) || (v > 1080))
                {
                    throw new ArgumentException(message: "PRIVERIOImgPixelTrans: v is invalid", paramName: "v");
                }

                if (CameraPos == null)
                {
                    throw new ArgumentNullException(message: "PRIVERIOImgPixelTrans: CameraPos is NULL", paramName: "CameraPos");
                }
                if (double.IsNaN(CameraPos.Altitude) || (CameraPos.Altitude < 0))
                {
                    throw new ArgumentException(message: "PRIVERIOImgPixelTrans: CameraPos.Altitude is invalid", paramName: "CameraPos.Altitude");
                }
                if (double.IsNaN(CameraPos.lat))
                {
                    throw new ArgumentException(message: "PRIVERIOImgPixelTrans: CameraPos.lat is invalid", paramName: "CameraPos.lat");
                }
                if (double.IsNaN(CameraPos.lon))
                {
                    throw new ArgumentException(message: "PRIVERIOImgPixelTrans: CameraPos.lon is invalid", paramName: "CameraPos.lon");
                }
                if (double.IsNaN(CameraPos.Pitch))
                {
                    throw new ArgumentException(message: "PRIVERIOImgPixelTrans: CameraPos.Pitch is invalid", paramName: "CameraPos.Pitch");
                }
                if (double.IsNaN(CameraPos.Roll))
                {
                    throw new ArgumentException(message: "PRIVERIOImgPixelTrans: CameraPos.Roll is invalid", paramName: "CameraPos.Roll");
                }
                if (double.IsNaN(CameraPos.Course))
                {
                    throw new ArgumentException(message: "PRIVERIOImgPixelTrans: CameraPos.Course is invalid", paramName: "CameraPos.Course");
                }
                //////////////////////////////////////////
                /// End Parameter Checking
                /////////////////////////////////////////   
                //////////////////////////////////////////////////////////////////////////////////   

                // focal length
                double f = 1292.89;

                // center column
                double u_0 = 960;

                // center row
                double v_0 = 540;

                // ENU to UAV body rotation
                double[,] ENUtoConvergence = {
                            { 0.999667060412,-0.008181422098,0.024471057573},
                            { -0.017855313806,0.465301848363,0.884971964346},
                            {-0.018626757505,-0.885114260558,0.465000849098}
                            };

                // Fixed rotation that does not depend on any input; it is combined with the
                // attitude matrix further down.
                var eNUtoConvergence = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.DenseOfArray(ENUtoConvergence);

                // UAV Altitude in meters
                var h = CameraPos.Altitude;

                // UAV Latitude in dec degrees
                var lat = CameraPos.lat;

                // UAV Longitude in dec degrees
                var lon = CameraPos.lon;

                // UAV pitch roll yaw
                //https://support.goodvibrations.com/hc/en-us/articles/228299948-Are-roll-pitch-and-yaw-in-Data-Collector-the-same-as-they-are-for-airplanes-
                double ph = priverio_Camera_ImgPixelTrans.ConvertDegreesToRadians(CameraPos.Pitch);

                // Pitch feeds ph, roll feeds th and course feeds ps; all three are converted from
                // degrees before the trig below.
                double th = priverio_Camera_ImgPixelTrans.ConvertDegreesToRadians(CameraPos.Roll);

                double ps = priverio_Camera_ImgPixelTrans.ConvertDegreesToRadians(CameraPos.Course);

                // calculate instantaneous x and y offset using center of frame and input u and v as reference
                var x = u - u_0;
                // Row numbers grow downward, so y is flipped to grow upward: with centre (960,
                // 540), column 1060 gives x=100 and row 440 gives y=100.
                var y = v_0 - v;

                var aircraftRollMat = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(3, 3, 0);

                //first col
                aircraftRollMat[0, 0] = Math.Sin(ps) * Math.Sin(ph) * Math.Sin(th) + Math.Cos(ps) * Math.Cos(th);
                aircraftRollMat[1, 0] = Math.Sin(ps) * Math.Cos(ph);
                aircraftRollMat[2, 0] = Math.Cos(ps) * Math.Sin(th) - Math.Sin(ps) * Math.Sin(ph) * Math.Cos(th);

                //second col
                aircraftRollMat[0, 1] = Math.Cos(ps) * Math.Sin(ph) * Math.Sin(th) - Math.Sin(ps) * Math.Cos(th);
                aircraftRollMat[1, 1] = Math.Cos(ps) * Math.Cos(ph);
                aircraftRollMat[2, 1] = -Math.Sin(ps) * Math.Sin(th) - Math.Cos(ps) * Math.Sin(ph) * Math.Cos(th);

                //third col
                aircraftRollMat[0, 2] = -Math.Cos(ph) * Math.Sin(th);
                aircraftRollMat[1, 2] = Math.Sin(ph);
                aircraftRollMat[2, 2] = Math.Cos(ph) * Math.Cos(th);

                // The mount matrix multiplies the attitude matrix in that order and the product is
                // transposed before it rotates the pixel ray; swapping the order would give a
                // different rotation.
                var RotMat = (eNUtoConvergence * aircraftRollMat).Transpose();

                // The camera position goes into UTM so the ground offset can be added in metres of
                // easting and northing.
                var llh = new CoordinateSharp.Coordinate(lat, lon, CameraPos.UTCTime);
                var ea = llh.UTM;
                var e0 = llh.UTM.Easting;
                var n0 = llh.UTM.Northing;

                // create pixel offset vector
                var pixOffset = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(3, 1, 0);
                pixOffset[0, 0] = x;
                pixOffset[1, 0] = y;
                // The ray points along negative z at focal-length distance, so the centre pixel
                // gives (0, 0, -1292.89), straight along the lens axis.
                pixOffset[2, 0] = (-1 * f);

                // this is the vector that points to the target ground in ENU terms
                //  [because it points to the ground, it should always be given 
                //   in terms of negative altitude]
                var A = RotMat * pixOffset;

                // Lambda scales A until its vertical part equals -h, that is, until the ray has
                // descended the full altitude. Example: h=100 and A=(50, 20, -1000) give
                // lambda=0.1, so the target is 5 m east and 2 m north of the camera.
                double lambda = -h / A[2, 0];

                // A horizontal ray, with A[2,0] of 0, gives an infinite lambda, and with h also 0
                // a NaN; both are rejected here instead of producing a position.
                if (Double.IsNaN(lambda) || Double.IsInfinity(lambda))
                {
                    throw new ArgumentOutOfRangeException(paramName: "lambda");
                }
                // use UTM easting offset to get the target lat and lon from UAV lat lon
                CoordinateSharp.UniversalTransverseMercator ea2 = new CoordinateSharp.UniversalTransverseMercator(ea.LatZone,
                                    ea.LongZone,
                                    ea.Easting + (lambda) * A[0, 0],
                                    ea.Northing + (lambda) * A[1, 0]);

                // The offset keeps the camera's UTM zone letter and number, and the result is
                // converted back to decimal degrees; altitude is reported as 0.
                CoordinateSharp.Coordinate llh2 = CoordinateSharp.UniversalTransverseMercator.ConvertUTMtoLatLong(ea2);
                return new mavnetPosition
                {
                    Latitude = llh2.Latitude.DecimalDegree,
                    Longitude = llh2.Longitude.DecimalDegree,
                    Altitude = 0
                };
            }
            catch (Exception ex)
            {
                // The argument checks above also land here, so every failure is logged with its
                // type and detail; the bare throw keeps the original stack trace.
                log.Error(message: "Re-throwing Unhandled {0} in TranslatePixelToPosition. {1}", ex.GetType(), Utils.Detail(ex));
                throw;
            }
        }
    }
}
