/*
 * Data object carried through the image-upload workflow: the read step's inputs, the position and
 * flags it writes back, and the annotation fields handed on to the upload step.
 */
using System;
using System.Drawing;
using WorkflowCore.Interface;
using WorkflowCore.Models;

namespace melneMex
{
    [Serializable]
    public class ImgUploadObject
    {
        public mavnetImagePosition Position { get; set; }
        public bool UsePosition { get; set; }
        public string ImageFile { get; set; }
        public bool Exit { get; set; }
        public string Name { get; set; }

        public Color AnnotationColor { get; set; } = System.Drawing.Color.White;
        public bool GlobalVisibility { get; set; }
        public String Mission { get; set; }
        public String Notes { get; set; }
        /// <summary>
        /// Starts true; the read step overwrites it with its own Upload output.
        /// </summary>
        public bool Upload { get; set; } = true;
    }
}
