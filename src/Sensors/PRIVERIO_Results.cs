/*
 * Parses a text file of detections into PRIVERIO_InfrastructureItem objects and uploads them as
 * annotations. Each non-blank, non-comment line holds six space-separated fields: class, center x,
 * center y, width, height and confidence. Detections whose center lies above a configured pixel
 * row are dropped. UploadResults converts each item using the acquisition position and uploads it,
 * skipping items that yield no annotation.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace melneMex
{
    public class PRIVERIO_Results
    {
       public List<PRIVERIO_InfrastructureItem> items;

        public PRIVERIO_Results()
        {
            items = new List<PRIVERIO_InfrastructureItem>();
        }

        public PRIVERIO_Results(FileInfo results_file)
        {
            // CommGroup becomes the prefix of every item name. PRIVERIO_SkipDetects defaults to 0,
            // in which case no detection with a non-negative center is skipped.
            string group = mavnetConfig.GetInstance().appConfig["CommGroup"];            
            long skipDetects = mavnetConfig.GetInstance().GetConfigInteger("PRIVERIO_SkipDetects", 0L, false);

            items = new List<PRIVERIO_InfrastructureItem>();
            if (!results_file.Exists)
            {
                throw new FileNotFoundException(results_file.FullName);
            }
               

            using (StreamReader sr = results_file.OpenText())
            {
                
                string? s = "";
                int index = 0;                             
                // index counts lines read, so blank and # lines still advance it.
                while ((s = sr.ReadLine()) != null)
                {
                    s = s.TrimStart();
                    if (s.Length <= 0)
                    {
                        index++;
                        continue;
                    }

                    if (s[0].Equals('#'))
                    {
                        //LabelFile::Labelfile() - ERROR - COULD NOT OPEN ./labels/09333.txt
                        index++;
                        continue;
                    }
                    //4 0.4875 0.20972222222222223 0.06828703703703704 0.16666666666666666
                    //class x_center y_center width height confidence
                    string[] result = s.Split(" ");

                    // For example, group G1 and file 09333.txt with index 2 give the name
                    // G1-09333-2.
                    PRIVERIO_InfrastructureItem i = new PRIVERIO_InfrastructureItem()
                    {
                        Class = (PRIVERIO_InfrastructureItem.InfratructureClass)int.Parse(result[0]),
                        Center_X = double.Parse(result[1]),
                        Center_Y = double.Parse(result[2]),
                        Width = double.Parse(result[3]),
                        Height = double.Parse(result[4]),
                        Confidence = double.Parse(result[5]),
                        Name = $"{group}-{Path.GetFileNameWithoutExtension(results_file.Name)}-{index}"
                    };

                    // With PRIVERIO_SkipDetects set to 100, a center y of 0.05 maps to row 54 and
                    // is skipped, while 0.1 maps to row 108 and is kept.
                    if (i.Center_Y * 1080 < skipDetects)
                    {
                        Logging.WriteWarn($"PRIVERIO_Results: Skipping detection near top of image.. ({i.Center_X},{i.Center_Y})");
                        continue;
                    }

                    items.Add(i);
                    index++;
                }
            }
        }

        public void UploadResults(mavnetImagePosition AcqPosition)
        {
            // With nothing to upload, the method returns before logging the position.
            if (items.Count == 0)
            {
                Logging.WriteDebug("PRIVERIOSensor - UploadResults. No Items to Upload");
                return;
            }

            Logging.WriteInfo($"PRIVERIOSensor - UploadResults. Uploading {items.Count} items at position {AcqPosition?.ToString()}");
            foreach (PRIVERIO_InfrastructureItem i in items)
            {
                try
                {
                    mavnetInfrastructureAnnotation annotation = i.GetAnnotation(AcqPosition);
                    if (annotation != null)
                    {
                        annotation.UploadAnnotation();
                    }
                    else
                    {
                        Logging.WriteWarn($"Skipping annotation upload for {i.ToString()}");
                    }
                }
                catch (Exception ex)
                {
                    Logging.WriteError($"Re-Throwing {ex.GetType()} in UploadResults(). {ex.Message} {i?.ToString()}");
                    // The first exception is rethrown, so items after it are not uploaded. Items
                    // that only yield no annotation, for example when AcqPosition is null, are
                    // logged and skipped.
                    throw;
                }              
            }
        }

    }
}
