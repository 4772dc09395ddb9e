/*
 * Plain data records describing a folder tree: a root folder with path, name, counts and lists of
 * subfolders and files; each subfolder with its own file list; and per-file records holding
 * location, content, tag, classification and timestamp fields, mostly as strings. The lists and
 * counts are never filled or computed here, so the lists stay null until a caller assigns them.
 */
using System.Collections.Generic;

namespace DDCDropBox
{
    public class DropBoxRootFolder
    {
        public string strFolderPath;
        public string strFolderName;
        public int iTotalFiles;
        public int iTotalfolder;

        /// <summary>
        /// Holds one level of folders only, since DropBoxSubFolder has no list of its own
        /// subfolders.
        /// </summary>
        public List<DropBoxSubFolder> subfolder;
        public List<DropBoxFileDetail> subfiles;
    }
    public class DropBoxSubFolder
    {
        public int iTotalFiles;
        public string strFolderPath;
        public string strFolderName;
        public List<DropBoxFileDetail> subfiles;
    }
    public class DropBoxFileDetail
    {
        bool _bIsSuccess;
        public bool bIsSuccess
        {
            get { return _bIsSuccess; }
            set { this._bIsSuccess = value; }
        }
        string _strErrorMessage;
        public string strErrorMessage
        {
            get { return _strErrorMessage; }
            set { this._strErrorMessage = value; }
        }
        /// <summary>
        /// Each record starts marked successful with no error message; bFileSuccess is a separate
        /// flag left at false.
        /// </summary>
        public DropBoxFileDetail()
        {
            bIsSuccess = true;
            strErrorMessage = null;
        }
        public bool bFileSuccess;
        public string strServerName;
        public string strFolderPath;
        public string strFolderName;
        public int strFileID;
        public string strFileName;
        public string strFilePath;
        public string strFileExtention;
        public string strFileData;
        public string strTagSting;
        public string strTagCompliance;
        public string strDBTag;
        public string strFileSuccessStack;
        public string strFileFailedStack;
        public int strProfileID;
        public string strLastClassifyTime;
        public string strPatternList;
        public string strTemplateList;
        public string COUNT;
        public string MVT;
        public string RLT;
        public string strTemplateID;
        public bool bIsPropertyGroup;

        public string LastModifyServerTime;
        public string LastModifyClientTime;
    }
}
