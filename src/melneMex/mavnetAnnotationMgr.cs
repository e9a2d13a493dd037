/*
 * AnnotationRecord is one queued row: a database-generated Id, the annotation's attributes as
 * indented JSON text, and a creation time filled in by SQLite.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;

namespace melneMex
{
    [Table("AnnotationRecords")]
    public class AnnotationRecord
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; private set; }
        [Required]
        public String AnnotationAttributes { get; set; }
        public DateTime Created { get; private set; }
        public AnnotationRecord() : base()
        {
        }

        public void load(mavnetAnnotation a)
        {
            // Stores a snapshot of the whole attribute dictionary, which the manager later
            // deserializes back into key/value pairs for upload.
            this.AnnotationAttributes = JsonConvert.SerializeObject(a.annotationAttributes, Newtonsoft.Json.Formatting.Indented);
        }

    }


}
