/*
 * Represents one detection from a results file and turns it into a geo-tagged annotation.
 * ComputePosition scales the item's fractional center to pixel coordinates, then lets
 * PRIVERIO_ARDUCAM_ImgPixelTrans map that pixel to a position using the acquisition position.
 * GetAnnotation adds name, color, confidence, infrastructure type and damage, all derived from
 * Name, Class and Confidence. A null acquisition position or a failed translation makes
 * GetAnnotation return null.
 */
using MavnetCore.Mavlink;
using System;

namespace melneMex
{
    public class PRIVERIO_InfrastructureItem
        
    {
        
        /// <summary>
        /// These values match the numeric class column that PRIVERIO_Results casts directly. A
        /// number outside 0..5 still casts and falls to the default branches below.
        /// </summary>
        public enum InfratructureClass
        {
            UtilPole_UnDmg = 0,
            UtilPole_Dmg = 1,
            UtilPole_Ind = 2,
            SubStat_UnDmg = 3,
            SubStat_Dmg = 4,
            SubStat_Ind = 5
        }
        private NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        public string Name;
        public InfratructureClass Class;
        public double Center_X;
        public double Center_Y;
        public double Width;
        public double Height;
        public double Confidence;
        

        public override string ToString()
        {
            return string.Format("Class: {0} CenterXY: ({1},{2}) Height/Width:({3},{4}) Confidence:{5}", Class, Center_X, Center_Y, Height, Width, Confidence);
        }

        public mavnetPosition ComputePosition(mavnetImagePosition AcqPosition)
        {
            try
            {
                if (AcqPosition == null)
                {
                    log.Error("AcqPosition can not be null");
                    return null;
                }
                PRIVERIO_ARDUCAM_ImgPixelTrans trans = new PRIVERIO_ARDUCAM_ImgPixelTrans();

                // Center values are fractions of the frame, so 0.5 and 0.25 become pixel (960,
                // 270).
                double x = Center_X * 1920;
                double y = Center_Y * 1080;

                log.Info("Using ARDUCAM Image Translator for Target:({0},{1})", x, y);
                return trans.TranslatePixelToPosition(AcqPosition, x, y);
            }
            catch (Exception e)
            {
                // Translation errors are logged and reported as a null position.
                log.Error("Ignoring Unhandled {0} in ComputePosition. {1}", e.GetType(), e.Message);
            }
            return null;
        }

        public string GetAnnotationName()
        {
            return Name;
        }

        /// <summary>
        /// Undamaged classes share one hex color string, damaged classes a second and _Ind classes
        /// a third; any other value gets the default.
        /// </summary>
        public string GetAnnotationColor()
        {
            switch (Class)
            {
                case InfratructureClass.UtilPole_UnDmg:
                case InfratructureClass.SubStat_UnDmg:
                    return ("00FF00"); //Green
                case InfratructureClass.UtilPole_Dmg:
                case InfratructureClass.SubStat_Dmg:
                    return ("FF0000"); //RED
                case InfratructureClass.UtilPole_Ind:
                case InfratructureClass.SubStat_Ind:
                    return ("FFFF00"); //YELLOW
                default:
                    return ("FFFFFF");// WHITE
            }
        }

        public mavnetInfrastructureAnnotation GetAnnotation(mavnetImagePosition AcqPosition)
        {
            
            mavnetPosition Target_pos = ComputePosition(AcqPosition);
            if (Target_pos == null)
            {
                log.Warn("GetAnnotation() failed to generate Position.");
                return null;
            }

            // Confidence is scaled to a whole percent and truncated, so 0.876 becomes 87.
            mavnetInfrastructureAnnotation annotation = new mavnetInfrastructureAnnotation(Target_pos)
            {
                Name = GetAnnotationName(),
                Color = GetAnnotationColor(),
                Confidence = (int)(this.Confidence * 100)
            };

            // The three UtilPole values map to UTILITY_POLE and the three SubStat values to
            // SUBSTATION; anything else is UNKNOWN.
            switch (Class)
            {
                case InfratructureClass.UtilPole_UnDmg:
                case InfratructureClass.UtilPole_Dmg:
                case InfratructureClass.UtilPole_Ind:
                    annotation.InfrastructureType = MAVLink.INFRASTRUCTURE_TYPES.UTILITY_POLE;
                    break;
                case InfratructureClass.SubStat_UnDmg:
                case InfratructureClass.SubStat_Dmg:
                case InfratructureClass.SubStat_Ind:
                    annotation.InfrastructureType = MAVLink.INFRASTRUCTURE_TYPES.SUBSTATION;
                    break;
                default:
                    annotation.InfrastructureType = MAVLink.INFRASTRUCTURE_TYPES.UNKNOWN;
                    break;
            }



            // Damage is 0 for _UnDmg, 100 for _Dmg, and 50 for _Ind or any unlisted class.
            switch (Class)
            {
                case InfratructureClass.UtilPole_UnDmg:
                case InfratructureClass.SubStat_UnDmg:
                    annotation.Damage = 0;
                    break;
                case InfratructureClass.UtilPole_Dmg:
                case InfratructureClass.SubStat_Dmg:
                    annotation.Damage = 100;
                    break;
                case InfratructureClass.UtilPole_Ind:
                case InfratructureClass.SubStat_Ind:
                default:
                    annotation.Damage = 50;
                    break;
            }

            return annotation;

        }

      

    }
}
