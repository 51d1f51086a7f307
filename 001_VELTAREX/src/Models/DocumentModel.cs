/*
 * Holds view data for documents. DocumentModel describes one project or device document and
 * computes two read-only values: a sort rank from UnitName and an upper-case extension from File.
 * ListDocumentsModel groups photos, plans and project documents, DataFileType describes a file by
 * name, type and URL, and PinsMapsLoaded carries one map pin.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace VELTAREX.Models
{
    public class DataFileType
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string FileType { get; set; }

        public string UrlFile { get; set; }
    }

    public class DocumentModel
    {
        public string UnitName { get; set; }
        public int UnitOrder { 
            get
            {
                // Computed on every read, so the rank follows any change to UnitName and is never
                // stored.
                return OrderByUnitName(UnitName);
            } 
        }
        public string Code { get; set; }
        public string DocumentName { get; set; }
        public string File { get; set; }
        public string Extension { 
            get
            {
                // For File "plan.pdf" this returns ".PDF"; a name with no dot gives an empty
                // string, and a null or empty File is returned unchanged.
                if (!string.IsNullOrEmpty(File))
                {
                    return Path.GetExtension(File).ToUpper();
                }
                return File;
            }
        }
        public string Color { get; set; }
        
        public string DocDeviceType { get; set; }
        public string DocDeviceIdTechnique { get; set; }
        public string DocDeviceUnit { get; set; }
        public bool IsDocDevice { get; set; }

        public bool IsDocProjet { get; set; }
        public int QuantiteDocDevice { get; set; }
        public int QuantiteDocProjet { get; set; }


        /// <summary>
        /// Ranks units for sorting: "IMB" is 1, "PA" is 2, "PM" is 3, and any other value,
        /// including null or a different case such as "pm", is 4.
        /// </summary>
        private int OrderByUnitName(string unitName)
        {
            int unitOrder;
            switch (unitName)
            {
                case "IMB":
                    unitOrder = 1;
                    break;
                case "PA":
                    unitOrder = 2;
                    break;
                case "PM":
                    unitOrder = 3;
                    break;
                default:
                    unitOrder = 4;
                    break;
            }

            return unitOrder;
        }


    }
    public class ListDocumentsModel
    {
        public List<ActionPhotoModel> ListPhotos { get; set; }
        public List<ActionPlanModel> ListPlans { get; set; }
        public List<DocumentModel> ListDocumentsProjets { get; set; }
    }
    public class PinsMapsLoaded
    {
        public Xamarin.Forms.Maps.Pin MapCenter { get; set; }
    }
}
