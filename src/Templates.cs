/*
 * Defines XmlSerializer shapes for several documents: tag templates (tps > tp > tg > p), per-file
 * pattern results (TV > pfs > ps > p), a profile-level pattern list (pfhjs > p) and an upper-case
 * CRM layout, plus a plain struct for error records. The XmlElement and XmlRoot strings, not the
 * property names, fix the short element names written and read, so renaming a property is harmless
 * but changing an attribute string breaks existing text. Array properties carry XmlElement, so
 * their items appear as repeated sibling elements with no wrapper.
 */
using System;
using System.Xml.Serialization;

namespace DDCDropBox
{
    /// <summary>
    /// Root &lt;tps&gt; holds repeated &lt;tp&gt; templates, then &lt;fp&gt; and &lt;lmdt&gt;
    /// strings; [Serializable] matters to runtime serializers, not to XmlSerializer.
    /// </summary>
    [Serializable()]
    [XmlRoot("tps")]
    public class Templates
    {
        private TagTemplate[] Templates_Value;
        private string FilePath_Value;
        /// <summary>
        /// Kept as text with no date parsing here, so its format is whatever the writer used.
        /// </summary>
        private string LastModificationTime_Value;

        /// <summary>
        /// A null array writes no &lt;tp&gt; elements at all.
        /// </summary>
        [XmlElement("tp")]
        public TagTemplate[] Template
        {
            get { return Templates_Value; }
            set { Templates_Value = value; }
        }
        [XmlElement("fp")]
        public string FilePath
        {
            get { return FilePath_Value; }
            set { FilePath_Value = value; }
        }
        [XmlElement("lmdt")]
        public string LastModificationTime
        {
            get { return LastModificationTime_Value; }
            set { LastModificationTime_Value = value; }
        }
    }

    /// <summary>
    /// With no XmlRoot, this type appears as &lt;tp&gt; inside Templates and would be named
    /// &lt;TagTemplate&gt; if serialized on its own.
    /// </summary>
    public class TagTemplate
    {
        private string Name_Value;
        private XmlTag[] Tags_Value;

        [XmlElement("n")]
        public string Name
        {
            get { return Name_Value; }
            set { Name_Value = value; }
        }

        [XmlElement("tg")]
        public XmlTag[] Tags
        {
            get { return Tags_Value; }
            set { Tags_Value = value; }
        }
    }
    /// <summary>
    /// A named tag with repeated &lt;p&gt; patterns in the PatternDDC shape, which completes the
    /// nesting tps &gt; tp &gt; tg &gt; p.
    /// </summary>
    public class XmlTag
    {
        private string Name_Value;
        private PatternDDC[] Patterns_Value;
        [XmlElement("n")]
        public string Name
        {
            get { return Name_Value; }
            set { Name_Value = value; }
        }

        [XmlElement("p")]
        public PatternDDC[] Patterns
        {
            get { return Patterns_Value; }
            set { Patterns_Value = value; }
        }
    }

    /// <summary>
    /// Root &lt;TV&gt; wraps repeated &lt;pfs&gt; entries; that name matches PatternDRxCollection's
    /// own XmlRoot, so a pfs element has the same shape whether wrapped or standalone.
    /// </summary>
    [Serializable()]
    [XmlRoot("TV")]
    public class PatternDRxTotalValue
    {
        private PatternDRxCollection[] PatternCollection_Value;
        [XmlElement("pfs")]
        public PatternDRxCollection[] PatternCollection
        {
            get { return PatternCollection_Value; }
            set { PatternCollection_Value = value; }
        }
    }
    /// <summary>
    /// Holds one file's result record. Each string member is free text, while the int totals RLT,
    /// MVT and COUNT read as 0 when their element is missing. Non-integer text in any of those
    /// three makes deserialization throw InvalidOperationException.
    /// </summary>
    [Serializable()]
    [XmlRoot("pfs")]
    public class PatternDRxCollection
    {
        private PatternDRxDDCSet[] PatternsSP_Value;
        private string LastModificationTime_Value;
        private string executTimestamped_Value;
        private string ProfileId_Value;
        private string AgentServer_Value;
        private string FilePath_Value;
        private string FileName_Value;
        private string FileNameId_Value;
        private string FolderName_Value;
        private string FolderPath_Value;
        private string ObjectType_Value;
        private string ErrorMessage_Value;
        private string ErrorTime_Value;
        private string LastClassifyTime_Value;
        private string Criticality_Value;
        private string ServerName_Value;
        private string DataOwner_Value;
        private string PatternNameList_Value;
        private string TemplateList_Value;
        private int RLT_Value;
        private int MVT_Value;
        private int COUNT_Value;

        /// <summary>
        /// Each repeated &lt;ps&gt; holds &lt;p&gt; items, exactly the text
        /// Tagging.GetSerializeString builds, so that output can sit inside a pfs element.
        /// </summary>
        [XmlElement("ps")]
        public PatternDRxDDCSet[] PatternsSP
        {
            get { return PatternsSP_Value; }
            set { PatternsSP_Value = value; }
        }
        [XmlElement("lmdt")]
        public string LastModificationTime
        {
            get { return LastModificationTime_Value; }
            set { LastModificationTime_Value = value; }
        }
        /// <summary>
        /// ProfileId is a string here but an int in PatternCollection, so a value shared by both
        /// must be plain digits to read in both.
        /// </summary>
        [XmlElement("pi")]
        public string ProfileId
        {
            get { return ProfileId_Value; }
            set { ProfileId_Value = value; }
        }
        [XmlElement("as")]
        public string AgentServer
        {
            get { return AgentServer_Value; }
            set { AgentServer_Value = value; }
        }
        [XmlElement("fp")]
        public string FilePath
        {
            get { return FilePath_Value; }
            set { FilePath_Value = value; }
        }
        [XmlElement("fn")]
        public string FileName
        {
            get { return FileName_Value; }
            set { FileName_Value = value; }
        }
        [XmlElement("fni")]
        public string FileNameId
        {
            get { return FileNameId_Value; }
            set { FileNameId_Value = value; }
        }
        [XmlElement("fon")]
        public string FolderName
        {
            get { return FolderName_Value; }
            set { FolderName_Value = value; }
        }
        [XmlElement("fop")]
        public string FolderPath
        {
            get { return FolderPath_Value; }
            set { FolderPath_Value = value; }
        }
        [XmlElement("obt")]
        public string ObjectType
        {
            get { return ObjectType_Value; }
            set { ObjectType_Value = value; }
        }
        [XmlElement("em")]
        public string ErrorMessage
        {
            get { return ErrorMessage_Value; }
            set { ErrorMessage_Value = value; }
        }
        [XmlElement("et")]
        public string ErrorTime
        {
            get { return ErrorTime_Value; }
            set { ErrorTime_Value = value; }
        }
        [XmlElement("ct")]
        public string LastClassifyTime
        {
            get { return LastClassifyTime_Value; }
            set { LastClassifyTime_Value = value; }
        }
        [XmlElement("cri")]
        public string Criticality
        {
            get { return Criticality_Value; }
            set { Criticality_Value = value; }
        }
        [XmlElement("sn")]
        public string ServerName
        {
            get { return ServerName_Value; }
            set { ServerName_Value = value; }
        }
        [XmlElement("dao")]
        public string DataOwner
        {
            get { return DataOwner_Value; }
            set { DataOwner_Value = value; }
        }
        [XmlElement("pnl")]
        public string PatternNameList
        {
            get { return PatternNameList_Value; }
            set { PatternNameList_Value = value; }
        }
        [XmlElement("tnl")]
        public string TemplateList
        {
            get { return TemplateList_Value; }
            set { TemplateList_Value = value; }
        }
        /// <summary>
        /// These totals use lower-case element names, while PatternDDCCRM uses upper case, so
        /// neither class reads the other's totals.
        /// </summary>
        [XmlElement("rlt")]
        public int RLT
        {
            get { return RLT_Value; }
            set { RLT_Value = value; }
        }
        [XmlElement("mvt")]
        public int MVT
        {
            get { return MVT_Value; }
            set { MVT_Value = value; }
        }
        [XmlElement("count")]
        public int COUNT
        {
            get { return COUNT_Value; }
            set { COUNT_Value = value; }
        }
    }



    /// <summary>
    /// A set of pattern results, given as repeated &lt;p&gt; elements in the PatternDRxDDC shape.
    /// </summary>
    [XmlRoot("ps")]
    public class PatternDRxDDCSet
    {
        private PatternDRxDDC[] PatternsSP_Value;
        [XmlElement("p")]
        public PatternDRxDDC[] PatternsSP
        {
            get { return PatternsSP_Value; }
            set { PatternsSP_Value = value; }
        }
    }


    /// <summary>
    /// Element names match GetSerializeString:
    /// &lt;p&gt;&lt;n&gt;SSN&lt;/n&gt;&lt;rl&gt;3&lt;/rl&gt;&lt;c&gt;2&lt;/c&gt;&lt;cn&gt;High&lt;/cn&gt;&lt;mv&gt;0&lt;/mv&gt;&lt;/p&gt;
    /// reads as Name SSN, RiskLevel 3, Count 2, Confidence High, Monetary 0, and TemplateNames null
    /// because &lt;t&gt; is absent.
    /// </summary>
    [XmlRoot("p")]
    public class PatternDRxDDC
    {
        private string Name_Value;
        private int RiskLevel_Value;
        private int Count_Value;
        private string Confidence_Value;
        private int Monetary_Value;
        private string TemplateNames_Value;

        [XmlElement("n")]
        public string Name
        {
            get { return Name_Value; }
            set { Name_Value = value; }
        }
        [XmlElement("rl")]
        public int RiskLevel
        {
            get { return RiskLevel_Value; }
            set { RiskLevel_Value = value; }
        }
        [XmlElement("c")]
        public int Count
        {
            get { return Count_Value; }
            set { Count_Value = value; }
        }
        [XmlElement("cn")]
        public string Confidence
        {
            get { return Confidence_Value; }
            set { Confidence_Value = value; }
        }
        [XmlElement("mv")]
        public int Monetary
        {
            get { return Monetary_Value; }
            set { Monetary_Value = value; }
        }
        [XmlElement("t")]
        public string TemplateNames
        {
            get { return TemplateNames_Value; }
            set { TemplateNames_Value = value; }
        }
    }


    /// <summary>
    /// Root &lt;pfhjs&gt; holds repeated &lt;p&gt; patterns plus a profile id &lt;pr&gt;, a file
    /// path &lt;fp&gt; and a server name &lt;srvk&gt;.
    /// </summary>
    [Serializable()]
    [XmlRoot("pfhjs")]
    public class PatternCollection
    {
        private PatternDDC[] Patterns_Value;
        private int ProfileId_Value;
        private string FilePath_Value;
        private string ServerName_Value;

        [XmlElement("p")]
        public PatternDDC[] Patterns
        {
            get { return Patterns_Value; }
            set { Patterns_Value = value; }
        }
        /// <summary>
        /// This element must hold integer text and reads as 0 when absent.
        /// </summary>
        [XmlElement("pr")]
        public int ProfileId
        {
            get { return ProfileId_Value; }
            set { ProfileId_Value = value; }
        }
        [XmlElement("fp")]
        public string FilePath
        {
            get { return FilePath_Value; }
            set { FilePath_Value = value; }
        }
        [XmlElement("srvk")]
        public string ServerName
        {
            get { return ServerName_Value; }
            set { ServerName_Value = value; }
        }
    }
    /// <summary>
    /// Shares n, rl, c and cn with PatternDRxDDC but has no mv or t; XmlSerializer skips unknown
    /// elements by default, so a &lt;p&gt; from GetSerializeString still reads here, without its
    /// monetary value and template names.
    /// </summary>
    public class PatternDDC
    {
        private string Name_Value;
        private int RiskLevel_Value;
        private int Count_Value;
        private string Confidence_Value;

        [XmlElement("n")]
        public string Name
        {
            get { return Name_Value; }
            set { Name_Value = value; }
        }
        [XmlElement("rl")]
        public int RiskLevel
        {
            get { return RiskLevel_Value; }
            set { RiskLevel_Value = value; }
        }
        [XmlElement("c")]
        public int Count
        {
            get { return Count_Value; }
            set { Count_Value = value; }
        }
        [XmlElement("cn")]
        public string Confidence
        {
            get { return Confidence_Value; }
            set { Confidence_Value = value; }
        }
    }
    /// <summary>
    /// With no XmlRoot, this type is named &lt;PatternDDCCRM&gt; as a root, and its children use
    /// the upper-case names CPS, RLT, MVT and COUNT.
    /// </summary>
    [Serializable()]
    public class PatternDDCCRM
    {
        private CPS[] cpsSet_Value;
        private int rlt_Value;
        private int mvt_Value;
        private int count_Value;

        [XmlElement("CPS")]
        public CPS[] CPSSet
        {
            get { return this.cpsSet_Value; }
            set { this.cpsSet_Value = value; }
        }
        [XmlElement("RLT")]
        public int RLT
        {
            get { return this.rlt_Value; }
            set { this.rlt_Value = value; }
        }
        [XmlElement("MVT")]
        public int MVT
        {
            get { return this.mvt_Value; }
            set { this.mvt_Value = value; }
        }
        [XmlElement("COUNT")]
        public int COUNT
        {
            get { return this.count_Value; }
            set { this.count_Value = value; }
        }
    }
    /// <summary>
    /// Each &lt;CPS&gt; holds repeated &lt;TNAME&gt; strings, so two TNAME elements read as a
    /// two-item array.
    /// </summary>
    [Serializable()]
    public class CPS
    {
        private string[] tSet_Value;

        [XmlElement("TNAME")]
        public string[] TNAME
        {
            get { return this.tSet_Value; }
            set { this.tSet_Value = value; }
        }
    }

    /// <summary>
    /// A plain value type with no XML attributes that holds one file's error details, alongside
    /// fields that parallel PatternDRxCollection. Unlike that class, it keeps ProfileId and FileId
    /// as ints.
    /// </summary>
    public struct FailedDataTable
    {
        public int ProfileId;
        public string ClassifierType;
        public string AgentServer;
        public string FilePath;
        public int FileId;
        public string FolderPath;
        public string FileName;
        public string ObjectType;
        public string ErrorMessage;
        public string ErrorTime;

        public string Criticality;
        public string ServerName;
    }
}
