/*
 * Serializable record for one image: its camera position, file, an annotation prefix defaulting to
 * Mavnet, and Upload and Exit flags that both start false.
 */
using CoordinateSharp;
using System;
using System.IO.Ports;
using System.Net.NetworkInformation;

namespace melneMex
{
    [Serializable()]
    public class PRIVERIOImage
    {
        public mavnetImagePosition Position { get; set; }
        public String ImageFile { get; set; }
        public String AnnotationPrefix { get; set; } = "Mavnet";

        public bool Upload { get; set; } = false;
        public bool Exit { get; set; } = false;

        public PRIVERIOImage() {}
    }

    
}
