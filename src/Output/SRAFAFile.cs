/*
 * Holds a directory string, a task index and a list of visited field numbers, and raises
 * PropertyChanged whenever one of them is set. It can save itself as an XML file with
 * XmlSerializer and be rebuilt from one. CreateP2File writes the current instance, creating the
 * target folder if needed. CreateFromP2File builds a new instance from such a file. Both report
 * failure as false or null rather than throwing.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using Aspex.Internal;
using Aspex.Internal.SDK;
using RAFA.Tasks;
using System.ComponentModel;
using System.Xml.Serialization;
using System.Xml;
using System.IO;

namespace RAFA.Output
{
    public class SRAFAFile : INotifyPropertyChanged
    {
        /// <summary>
        /// Starts as the text "null", not a null reference, so an instance whose directory was
        /// never set serializes that text.
        /// </summary>
        private string currentDirectory = "null";
        private int currentTaskIndex = -1;
        private List<int> _visitedFields = null;

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            // With no subscribers the event is null, and setters only store the value.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        [PropertyData]
        public string CurrentDirectory
        {
            get
            {
                return currentDirectory;
            }
            set
            {
                // The value is stored as given, and the event fires even when it is unchanged; the
                // other setters do the same.
                currentDirectory = value;

                OnPropertyChanged("CurrentDirectory");
            }
        }

        [PropertyData]
        public int CurrentTaskIndex
        {
            get
            {
                return currentTaskIndex;
            }
            set
            {
                currentTaskIndex = value;
                OnPropertyChanged("CurrentTaskIndex");
            }
        }

        [PropertyData]
        public List<int> VisitedFields
        {
            get
            {
                return _visitedFields;
            }
            set
            {
                _visitedFields = value;

                OnPropertyChanged("VisitedFields");
            }
        }

        public bool CreateP2File(string pFullFilePath)
        {
            try
            {
                // A bare file name is in the current folder, which exists; an empty path throws
                // and the method returns false.
                if (!Directory.Exists(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(pFullFilePath))))
                {
                    // Uses the path as passed, not its full form; a relative directory resolves
                    // against the current folder, so it names the folder checked above.
                    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(pFullFilePath));
                }

                // Instance XLSSerializer object and serilize current tempate
                XmlSerializer serializer = new XmlSerializer(typeof(SRAFAFile));
                // XmlWriter.Create replaces any existing file at this path.
                using (XmlWriter writer = XmlWriter.Create(pFullFilePath))
                {
                    serializer.Serialize(writer, this);
                }
            }
            catch
            {
                // Any failure, such as a bad path, denied access or a serializer error, ends here
                // as false with no detail kept.
                return false;
            }

            return true;
        }

        public static SRAFAFile CreateFromP2File(string pFullFilePath)
        {
            // A missing file gives null without opening anything, the same result as a failed
            // read.
            if (!File.Exists(pFullFilePath))
                return null;

            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(SRAFAFile));
                using (XmlReader reader = XmlReader.Create(pFullFilePath))
                {
                    // Malformed XML or a non-matching root element throws, is caught below, and
                    // becomes null.
                    return serializer.Deserialize(reader) as SRAFAFile;
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
