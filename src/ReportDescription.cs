/*
 * Holds one report request (the uploaded file name, the passes to merge, a template, and the PDF
 * and Excel output paths) as properties that raise change notifications, and turns it into a
 * delimited string and back. ToString joins the five values in a fixed order with "[PROP]" and
 * encodes the passes with "[:]" between key and number and "[,]" between entries. Parse splits the
 * string in that same order. A collection-change handler caps the pass list at one entry, so each
 * Add into PassesToMerge, including the ones Parse makes, goes through that cap.
 */
using ThermoScientific.Utils;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace RAFA
{
    public class ReportDescription : Notifies
    {
        private string uploadedAFAFileName = null;
        /// <summary>
        /// Created here so the constructor has a collection to attach its change handler to.
        /// </summary>
        private ObservableCollection<Pass> passesToMerge =
            new ObservableCollection<Pass>();
        private string templateToApply = null;
        private string pathToPDFReport = null;
        private string pathToExcelReport = null;

        public string UploadedAFAFileName
        {
            get
            {
                return uploadedAFAFileName;
            }
            set
            {
                uploadedAFAFileName = value;
                OnPropertyChanged("UploadedAFAFileName");
            }
        }
        public ObservableCollection<Pass> PassesToMerge
        {
            get
            {
                return passesToMerge;
            }
            set
            {
                passesToMerge = value;
                OnPropertyChanged("PassesToMerge");
            }
        }
        public string TemplateToApply
        {
            get
            {
                return templateToApply;
            }
            set
            {
                templateToApply = value;
                OnPropertyChanged("TemplateToApply");
            }
        }
        public string PathToPDFReport
        {
            get
            {
                return pathToPDFReport;
            }
            set
            {
                pathToPDFReport = value;
                OnPropertyChanged("PathToPDFReport");
            }
        }
        public string PathToExcelReport
        {
            get
            {
                return pathToExcelReport;
            }
            set
            {
                pathToExcelReport = value;
                OnPropertyChanged("PathToExcelReport");
            }
        }

        /// <summary>
        /// The handler is attached only here and in the handler's own swap of the collection, and
        /// the PassesToMerge setter attaches nothing to a collection assigned from outside.
        /// </summary>
        public ReportDescription()
        {
            passesToMerge.CollectionChanged +=
                new NotifyCollectionChangedEventHandler(passesToMerge_CollectionChanged);
        }

        /// <summary>
        /// On an Add that leaves more than one item, it replaces the list with a new one holding
        /// only the first item. For example, adding A and then B gives a new collection containing
        /// just A.
        /// </summary>
        private void passesToMerge_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                if (((ObservableCollection<Pass>)sender).Count > 1)
                {
                    ObservableCollection<Pass> newPasses = new ObservableCollection<Pass>();
                    // The handler is detached from the old collection first, and after the setter
                    // swaps in newPasses it is reattached to passesToMerge, which is now the new
                    // collection, so later changes are still capped.
                    passesToMerge.CollectionChanged -=
                        new NotifyCollectionChangedEventHandler(passesToMerge_CollectionChanged);
                    newPasses.Add(((ObservableCollection<Pass>)sender)[0]);
                    PassesToMerge = newPasses;
                    passesToMerge.CollectionChanged +=
                        new NotifyCollectionChangedEventHandler(passesToMerge_CollectionChanged);
                }
            }
            // Raised for every kind of change. After a swap this follows the notification the
            // setter already raised, so listeners get it twice.
            OnPropertyChanged("PassesToMerge");
        }

        // Returns an empty string when there are no passes to merge.
        public override string ToString()
        {
            string stringified = "";
            // Any exception during formatting is swallowed, and the empty string is returned in
            // its place.
            try
            {
                // A pass is written as key, "[:]", number, with "[,]" between passes, which is the
                // layout Parse splits on.
                string passesToMergeStringified = PassesToMerge.ToParsableString("[:]", "[,]");
                if (passesToMergeStringified != string.Empty)
                {
                    // The field order must stay as Parse reads it: file name, passes, template,
                    // PDF path, Excel path.
                    stringified = string.Format("{0}[PROP]{1}[PROP]{2}[PROP]{3}[PROP]{4}",
                        UploadedAFAFileName, passesToMergeStringified, TemplateToApply, PathToPDFReport, PathToExcelReport);
                }
            }
            catch { }
            return stringified;
        }

        /// <summary>
        /// The input must split into at least five "[PROP]" parts, and each pass entry must have a
        /// "[:]" followed by an integer. Fewer parts throws on indexing, and a non-numeric count
        /// throws from Convert.ToInt32.
        /// </summary>
        public static ReportDescription Parse(string ToCreateFrom)
        {
            ReportDescription toCreate = new ReportDescription();
            List<string> parts = ToCreateFrom.Split("[PROP]");
            toCreate.UploadedAFAFileName = parts[0];

            List<string> regions = parts[1].Split("[,]");
            foreach (string region in regions)
            {
                List<string> components = region.Split("[:]");
                string newKey = components[0];
                int newValue = System.Convert.ToInt32(components[1]);
                // Each Add goes through the cap in the collection handler, so only the first
                // parsed pass is kept.
                toCreate.PassesToMerge.Add(new Pass(newKey, newValue));
            }
            toCreate.TemplateToApply = parts[2];
            toCreate.PathToPDFReport = parts[3];
            toCreate.PathToExcelReport = parts[4];
            return toCreate;
        }
    }
}
