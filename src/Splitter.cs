/*
 * Distributes the files of a folder tree into numbered group folders whose total size stays within
 * a byte limit, and reverses that using a recorded plan. Split walks every file under the unsplit
 * folder and packs the files, in enumeration order, into groups Split1, Split2 and so on. It
 * copies or moves each file below the split folder and writes plan.xml there, naming each file's
 * source, destination and outcome. UnSplit reads that plan back and returns every entry marked
 * successful to its original path. Both methods store their arguments on the instance before any
 * helper runs, and they report start, per-file results and completion through two events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.ComponentModel;
using System.Collections;
using System.Xml;
using System.Xml.Serialization;

namespace split
{
    public delegate void SplitterEventHandler(object sender, SplitterEventArgs args);

    public interface ISplitter
    {
        event SplitterEventHandler OnSplitterEvent;
        event ProgressChangedEventHandler OnProgressChanged;

        long SplitSizeBytes { get; set; }
        String UnsplitFolder { get; set; }
        String SplitFolder { get; set; }

        long SplitSizeMB { get; set; }

        bool ShouldCopy { get; set; }

        bool Split(String unsplitFolder, String splitFolder, bool copy, long splitSizeBytes, bool haltOnError);

        bool UnSplit(String unsplitFolder, String splitFolder, bool copy, bool haltOnError);

    }

    /// <example>
    /// ISplitter splitter = new Splitter();
    /// SplitterEventHandler h = delegate(object sender, SplitterEventArgs args) { // handle events }
    /// splitter.OnSplitterEvent += h;
    /// splitter.Split(@"c:\unsplit", @"c:\split", false, 1, true);
    /// </example>
    /// 
    public class Splitter : ISplitter
    {
        /// <summary>
        /// Selects File.Copy or File.Move in CopyOrMove and the copied or moved event types in
        /// OnNewFile; Split and UnSplit overwrite it from their copy argument.
        /// </summary>
        private bool shouldCopy = false;
        /// <summary>
        /// Byte capacity of one group; Split overwrites it from its argument, so the default of 1
        /// only shows to readers before a split.
        /// </summary>
        long splitSizeBytes = 1;

        private const String FILE_ELEMENT_NAME = "File";
        private const String UNSPLIT_PATH_ATTRIBUTE_NAME = "unsplitPath";
        private const String SPLIT_PATH_ATTRIBUTE_NAME = "splitPath";
        private const String FILE_OPERATION_STATUS_ATTRIBUTE_NAME = "success";
        private const String FILE_OPERATION_FAILURE_MESSAGE_ATTRIBUTE_NAME = "cause";
        private const String ROOT_ELEMENT_NAME = "SplitPlan";
        private const String BASE_UNSPLIT_FOLDER_ATTRIBUTE_NAME = "UnsplitFolder";
        private const String BASE_SPLIT_FOLDER_ATTRIBUTE_NAME = "SplitFolder";
        private const String SPLITPLAN_FILE_NAME = "plan.xml";
        private const String SPLIT_BASE_NAME = "Split";

        private String _unsplitFolder;
        private String _splitFolder;

        /// <summary>
        /// Open only between SetupXmlStream and FinaliseXmlStream inside Split; every plan-writing
        /// helper assumes it is open.
        /// </summary>
        private XmlWriter outputXmlStream;
 
        public long SplitSizeBytes
        {
            get
            {
                return splitSizeBytes;
            }
            set
            {
                splitSizeBytes = value;
            }
        }

        public String UnsplitFolder
        {
            get
            {
                return _unsplitFolder;
            }
            set
            {
                _unsplitFolder = value;
            }
        }

        public String SplitFolder
        {
            get
            {
                return _splitFolder;
            }
            set
            {
                _splitFolder = value;
            }
        }

        /// <summary>
        /// Backing delegates for the public events; they stay null until a handler is added, which
        /// NotifyProgressChannels checks before raising.
        /// </summary>
        private event SplitterEventHandler OnSplitterEventInstance;
        private event ProgressChangedEventHandler OnProgressChangedInstance;

        public event SplitterEventHandler OnSplitterEvent
        {
            add
            {
                OnSplitterEventInstance += value;
            }

            remove
            {
                OnSplitterEventInstance -= value;
            }
        }

        public event ProgressChangedEventHandler OnProgressChanged
        {
            add
            {
                OnProgressChangedInstance += value;
            }

            remove
            {
                OnProgressChangedInstance -= value;
            }
        }

        /// <summary>
        /// Returns false if any file failed to copy or move, and throws if one file is larger than
        /// the group size. Files before that one have already been copied or moved and recorded,
        /// and the finally block still closes the plan, but no completion event is raised because
        /// the exception leaves the method.
        /// </summary>
        public bool Split(String unsplitFolder, String splitFolder, bool copy, long splitSizeB, bool haltOnError)
        {
            // First, preconditions
            if (unsplitFolder == null)
            {
                throw new ArgumentNullException(BASE_UNSPLIT_FOLDER_ATTRIBUTE_NAME);
            }
            else if (splitFolder == null)
            {
                throw new ArgumentNullException(BASE_SPLIT_FOLDER_ATTRIBUTE_NAME);
            }
            else if (unsplitFolder.Length == 0)
            {
                throw new ArgumentException(BASE_UNSPLIT_FOLDER_ATTRIBUTE_NAME);
            }
            else if (splitFolder.Length == 0)
            {
                throw new ArgumentException(BASE_SPLIT_FOLDER_ATTRIBUTE_NAME);
            }

            // These must be set before SetupXmlStream and Files run, because both read the folders
            // through the properties rather than the arguments.
            this.SplitFolder = splitFolder;
            this.UnsplitFolder = unsplitFolder;
            this.SplitSizeBytes = splitSizeB;
            this.ShouldCopy = copy;

            OnStartSplit();

            bool success = true;

            SetupXmlStream();
            int currentSplit = 1;
            // remaining is the space left in the current group.
            long groupCapacity = SplitSizeBytes;
            long remaining = groupCapacity;
            // The first file opens Split1 without closing anything; later, crossing the limit sets
            // both flags so the full group is closed before the next one opens.
            bool openNewSplitNode = true;
            bool closeNewSplitNode = false;

            try
            {
                foreach (FileInfo f in Files)
                {
                    // A file equal to the capacity is allowed; a larger one could never fit any
                    // group.
                    if (f.Length > groupCapacity) throw new ApplicationException("file found that is larger than the split size");

                    // Greedy packing in enumeration order: with a capacity of 100 and files of 60,
                    // 30 and 50 bytes, the first two fit in Split1 (remaining 40, then 10), and 10
                    // - 50 < 0 starts Split2 with remaining 100, which falls to 50. A file that
                    // exactly fills the space leaves 0 and stays in the group. Earlier groups are
                    // never revisited.
                    if (remaining - f.Length < 0)
                    {
                        ++currentSplit;
                        closeNewSplitNode = true;
                        openNewSplitNode = true;
                        remaining = groupCapacity;
                    }

                    if (closeNewSplitNode)
                    {
                        EndSplitNode();
                        closeNewSplitNode = false;
                    }
                    if (openNewSplitNode)
                    {
                        StartSplitNode(currentSplit);
                        openNewSplitNode = false;
                    }

                    // A failed file is recorded. Its size is still subtracted from the group's
                    // space, and the loop continues unless haltOnError is set.
                    success &= ProcessFile(f, currentSplit, true);
                    
                    remaining -= f.Length;  
                    if (!success && haltOnError) break;
                }
                // No group was opened when the folder holds no file.
                if (!openNewSplitNode) EndSplitNode();
            }
            finally
            {
                // Runs even when an exception escapes the loop, so plan.xml is closed and holds
                // the entries written up to that point.
                FinaliseXmlStream();
            }

            OnEndJob();

            return success;
        }

        /// <summary>
        /// Restores files listed in plan.xml and ignores the group element names and the recorded
        /// base folders. Only File elements whose success attribute is exactly "True", the text
        /// bool.ToString gives, and which carry an unsplit path are copied or moved back. Entries
        /// that failed during the split are skipped rather than counted as failures. Returns false
        /// if any restore threw.
        /// </summary>
        public bool UnSplit(String unsplitFolder, String splitFolder, bool copy, bool haltOnError)
        {
            // First, preconditions
            if (unsplitFolder == null)
            {
                throw new ArgumentNullException(BASE_UNSPLIT_FOLDER_ATTRIBUTE_NAME);
            }
            else if (splitFolder == null)
            {
                throw new ArgumentNullException(BASE_SPLIT_FOLDER_ATTRIBUTE_NAME);
            }
            else if (unsplitFolder.Length == 0)
            {
                throw new ArgumentException(BASE_UNSPLIT_FOLDER_ATTRIBUTE_NAME);
            }
            else if (splitFolder.Length == 0)
            {
                throw new ArgumentException(BASE_SPLIT_FOLDER_ATTRIBUTE_NAME);
            }

            this.SplitFolder = splitFolder;
            this.UnsplitFolder = unsplitFolder;
            this.ShouldCopy = copy;

            OnStartUnSplit();

            XmlReaderSettings xmlReaderSettings = new XmlReaderSettings();
            // The plan is read from the split folder passed here; XmlReader.Create throws if
            // plan.xml is not found there.
            String splitPlanPath = Path.Combine(SplitFolder, SPLITPLAN_FILE_NAME);
            using XmlReader reader = XmlReader.Create(splitPlanPath, xmlReaderSettings);
            reader.MoveToContent();

            bool success = true;
            // With haltOnError the loop ends after the first failed restore; otherwise every node
            // is read. reader.Read walks nested nodes in document order, so File elements inside
            // each group element are all reached.
            while ((success || !haltOnError) && reader.Read())
            {
                // Reset for each node so a File element lacking an attribute cannot reuse a path
                // from an earlier one.
                String unsplitPath = "";
                String splitPath = "";

                switch (reader.NodeType)
                {

                    case XmlNodeType.Element:
                        if(reader.Name == FILE_ELEMENT_NAME)
                        {
                            if (reader.MoveToAttribute(UNSPLIT_PATH_ATTRIBUTE_NAME)) unsplitPath = reader.Value;
                            if (reader.MoveToAttribute(SPLIT_PATH_ATTRIBUTE_NAME)) splitPath = reader.Value;

                            if (reader.MoveToAttribute(FILE_OPERATION_STATUS_ATTRIBUTE_NAME) && reader.Value == "True" && unsplitPath != "" && splitPath != null)
                            {
                                try
                                {
                                    // Goes from the split location back to the recorded original
                                    // path; File.Copy and File.Move throw if that path already
                                    // exists, and the original folder is not created here.
                                    CopyOrMove(splitPath, unsplitPath);
                                    OnNewFile(unsplitPath, splitPath, true, "");
                                }
                                catch (Exception e)
                                {
                                    success = false;
                                    OnNewFile(unsplitPath, splitPath, false, e.Message);
                                }
                            }
                        }
                        break;
                }
            }

            OnEndJob();

            return success;
        }

        private void OnStartSplit()
        {
            SplitterEventArgs args = PrepareEventArgs(SplitterEventType.OnSplit);
            NotifyProgressChannels(args);
        }

        private void OnStartUnSplit()
        {
            SplitterEventArgs args = PrepareEventArgs(SplitterEventType.OnUnsplit);
            NotifyProgressChannels(args);
        }

        private void OnEndJob()
        {
            SplitterEventArgs args = PrepareEventArgs(SplitterEventType.OnJobCompleted);
            NotifyProgressChannels(args);
        }

        /// <summary>
        /// Sends every notification on both channels: SplitterEventHandler subscribers get the args
        /// directly, while ProgressChanged subscribers get them as UserState with a fixed
        /// percentage of 0.
        /// </summary>
        private void NotifyProgressChannels(SplitterEventArgs args)
        {
            if (OnSplitterEventInstance != null)
                OnSplitterEventInstance(this, args);

            if (OnProgressChangedInstance != null)
                OnProgressChangedInstance(this, new ProgressChangedEventArgs(0, args));
        }

        /// <summary>
        /// Picks one of four event types from success and the copy flag (a failed move yields
        /// OnFileUnsuccessfullyMoved), then adds the per-file keys that SplitterEventArgs reads
        /// back.
        /// </summary>
        private void OnNewFile(String from, String to, bool success, String err)
        {
            SplitterEventArgs args;
            if (success)
            {
                if (shouldCopy)
                {
                    args = PrepareEventArgs(SplitterEventType.OnFileSuccessfullyCopied);
                }
                else
                {
                    args = PrepareEventArgs(SplitterEventType.OnFileSuccessfullyMoved);
                }
            }
            else
            {
                if (shouldCopy)
                {
                    args = PrepareEventArgs(SplitterEventType.OnFileUnsuccessfullyCopied);
                }
                else
                {
                    args = PrepareEventArgs(SplitterEventType.OnFileUnsuccessfullyMoved);
                }
            }

            args.Args["From"] = from;
            args.Args["To"] = to;
            args.Args["Succeeded"] = success.ToString();
            args.Args["ErrorMessage"] = err;

            NotifyProgressChannels(args);
        }

        /// <summary>
        /// Opens plan.xml in the split folder and writes the SplitPlan root, with both base folders
        /// as attributes; the root stays open until FinaliseXmlStream. The split folder is created
        /// first because the writer cannot create a file in a missing directory.
        /// </summary>
        private void SetupXmlStream()
        {
            XmlWriterSettings writerSettings = new XmlWriterSettings
            {
                Indent = true,
                OmitXmlDeclaration = true,
                NewLineOnAttributes = true
            };

            String splitPlanPath = Path.Combine(SplitFolder, SPLITPLAN_FILE_NAME);

            Directory.CreateDirectory(SplitDirectory.FullName);

            outputXmlStream = XmlWriter.Create(splitPlanPath, writerSettings);
            outputXmlStream.WriteStartDocument(true);     
            outputXmlStream.WriteStartElement(ROOT_ELEMENT_NAME);
            outputXmlStream.WriteAttributeString(BASE_UNSPLIT_FOLDER_ATTRIBUTE_NAME, UnsplitFolder);
            outputXmlStream.WriteAttributeString(BASE_SPLIT_FOLDER_ATTRIBUTE_NAME, SplitFolder);
        }

        /// <summary>
        /// Closes the SplitPlan root, ends the document and releases the file; Split's finally
        /// block calls it once per run.
        /// </summary>
        private void FinaliseXmlStream()
        {
            outputXmlStream.WriteEndElement();
            outputXmlStream.WriteEndDocument();
            outputXmlStream.Flush();
            outputXmlStream.Close();
        }

        /// <summary>
        /// Writes one complete File entry with the source as unsplitPath and the destination as
        /// splitPath, and adds cause only on failure. It flushes so the plan on disk lists the file
        /// before the per-file event is raised.
        /// </summary>
        private void WriteFileNode(String from, String to, bool success, String msg)
        {
            outputXmlStream.WriteStartElement(FILE_ELEMENT_NAME);
            outputXmlStream.WriteAttributeString(UNSPLIT_PATH_ATTRIBUTE_NAME, from);
            outputXmlStream.WriteAttributeString(SPLIT_PATH_ATTRIBUTE_NAME, to);
            outputXmlStream.WriteAttributeString(FILE_OPERATION_STATUS_ATTRIBUTE_NAME, success.ToString());
            if(!success) outputXmlStream.WriteAttributeString(FILE_OPERATION_FAILURE_MESSAGE_ATTRIBUTE_NAME, msg);
            outputXmlStream.WriteEndElement();
            outputXmlStream.Flush();

            OnNewFile(from, to, success, msg);
        }

        private void StartSplitNode(int split)
        {
            outputXmlStream.WriteStartElement(SPLIT_BASE_NAME + split);
        }

        private void EndSplitNode()
        {
            outputXmlStream.WriteEndElement();
        }

        private DirectoryInfo SplitDirectory
        {
            get
            {
                return new DirectoryInfo(SplitFolder);
            }
        }

        private DirectoryInfo UnsplitDirectory
        {
            get
            {
                return new DirectoryInfo(UnsplitFolder);
            }
        }

        /// <summary>
        /// Shifts by 20 bits, i.e. units of 1,048,576 bytes: setting 5 stores 5242880, and 1500000
        /// bytes reads as 1 because the remainder is dropped.
        /// </summary>
        public long SplitSizeMB
        {
            get
            {
                return SplitSizeBytes >> 20;
            }
            set
            {
                SplitSizeBytes = value << 20;
            }
        }

      

        /// <summary>
        /// Lazy sequence of every file under the unsplit folder; each folder's own files come
        /// before those of its subfolders, and each file list is read only when enumeration reaches
        /// it.
        /// </summary>
        public IEnumerable<FileInfo> Files
        {
            get
            {
                foreach (DirectoryInfo di in SubDirectories(UnsplitDirectory))
                {
                    foreach (FileInfo fi in di.GetFiles())
                    {
                        yield return fi;
                    }
                }
            }
        }

        public XmlWriter OutputXmlStream
        {
            get
            {
                return outputXmlStream;
            }
        }

        public bool ShouldCopy
        {
            get
            {
                return shouldCopy;
            }
            set
            {
                shouldCopy = value;
            }
        }

        /// <summary>
        /// Yields the folder itself first, then recurses into each child, so the whole tree comes
        /// out in pre-order.
        /// </summary>
        private IEnumerable<DirectoryInfo> SubDirectories(DirectoryInfo di)
        {
            yield return di;
            foreach (DirectoryInfo subDi in di.GetDirectories())
            {
                foreach (DirectoryInfo s in SubDirectories(subDi))
                {
                    yield return s;
                }
            }
        }

        /// <summary>
        /// Copies or moves one file between its original path and its place under the numbered
        /// group. Split passes toSplit true; false would swap source and destination. Every
        /// exception inside the try becomes a recorded failure and a false result instead of
        /// propagating.
        /// </summary>
        private bool ProcessFile(FileInfo fileInfo, int currentSplit, bool toSplit)
        {
            // Rebuilds the source path under the group folder without its root. For example, with
            // group 3, C:\data\a.txt becomes <split>\Split3\data\a.txt, and /data/a.txt becomes
            // <split>/Split3/data/a.txt. This line sits outside the try block.
            String toPath = Path.Combine(SplitDirectory.FullName, SPLIT_BASE_NAME + currentSplit, fileInfo.FullName.Substring(Path.GetPathRoot(fileInfo.FullName).Length));

            String sourcePath = (toSplit ? fileInfo.FullName : toPath);
            String destPath = (toSplit ? toPath : fileInfo.FullName);


            try
            {
                DirectoryInfo destDir = new DirectoryInfo(destPath);
                // DirectoryInfo is applied to the file path only to reach its parent, which is
                // created along with any missing ancestors.
                Directory.CreateDirectory(destDir.Parent.FullName);
                CopyOrMove(sourcePath, destPath);

                WriteFileNode(sourcePath, destPath, true, "");

            }
            catch (IOException e)
            {
                WriteFileNode(sourcePath, destPath, false, e.Message);
                return false;
            }
            catch (Exception e)
            {
                WriteFileNode(sourcePath, destPath, false, e.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Neither call overwrites, so an existing target throws IOException.
        /// </summary>
        private void CopyOrMove(String from, String to)
        {
            if (ShouldCopy)
            {
                File.Copy(from, to);
            }
            else File.Move(from, to);
        }

        private SplitterEventArgs PrepareEventArgs(SplitterEventType eventType)
        {
            return new SplitterEventArgs(eventType, UnsplitFolder, SplitFolder);
        }

    }
}
