/*
 * Turns case data rows into XML for upload. GetAPEntity maps one DataRow into an Application
 * object: it turns slashes in dates into dashes, passes amounts through StrFun.atoi, splits packed
 * row lists into ExternalSubsidy and Payment items, and leaves optional parts unset when their
 * source is blank. TurnXMLString serializes such an object, or a list of Application or
 * Cancellation, with YAXLib and then edits the text to rename the root and unwrap the nested
 * collections. The entity classes below use YAXLib attributes to decide which values become
 * elements and which become attributes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using YAXLib;
using System.Xml;
using System.Data;
using ToolsFun;


namespace CGSSDataTransfer.DAT
{
    public class XmlFormat
    {
        #region TurnXMLString 鑄模
        /// <summary>
        /// TurnXMLString 鑄模
        /// </summary>
        /// <param name="tmpobj"></param>
        /// <returns></returns>
        public string TurnXMLString(object tmpobj)
        {
            // The serializer is built for the runtime type, so a List<Application> yields the
            // ListOfApplication root that the later replacements rename.
            YAXLib.YAXSerializer serializer = new YAXLib.YAXSerializer(tmpobj.GetType());

            MemoryStream ms = new MemoryStream();
            XmlWriterSettings settings = new XmlWriterSettings();

            // UTF8Encoding(false) stops the writer from emitting a byte-order mark, so the string
            // decoded from the stream starts with the XML itself.
            UTF8Encoding tmpEncoding = new UTF8Encoding(false);
            settings.Encoding = tmpEncoding;
            settings.ConformanceLevel = ConformanceLevel.Document;
            XmlWriter writer = XmlWriter.Create(ms, settings);
            serializer.Serialize(tmpobj, writer);
            // Flush moves buffered output into the MemoryStream; without it, ms.ToArray() could
            // miss the end of the document.
            writer.Flush();
            // A list of Cancellation also ends up with Import as its root, and Trim removes
            // whitespace left at either end.
            string tmpXML = System.Text.Encoding.UTF8.GetString(ms.ToArray());
            // The list root is renamed to Import, and the ReplaceNull wrapper tags are removed so
            // that ExternalSubsidy and Payment items sit directly under Application; a null list
            // leaves an empty <ReplaceNull /> element, which is removed too.
            return tmpXML.Replace("<ListOfApplication>", "<Import>").Replace("</ListOfApplication>", "</Import>").Replace("<ReplaceNull>", "").Replace("</ReplaceNull>", "").Replace("<ReplaceNull />", "")
                                             .Replace("<ListOfCancellation>", "<Import>").Replace("</ListOfCancellation>", "</Import>").Trim();
        }//public string TurnXMLString(object tmpobj)
        #endregion

        #region GetAPEntity
        /// <summary>
        /// GetAPEntity
        /// </summary>
        /// <param name="tmpRow"></param>
        /// <returns></returns>
        public Application GetAPEntity(DataRow tmpRow)
        {
            Application ap = new Application();
            //==1
            ap.CustomID = tmpRow["CustomID"].ToString();
            // Date columns are copied as text with each slash turned into a dash, so a value
            // written Y/M/D becomes Y-M-D; the rest of the text is left unchanged.
            ap.ApplyDate = tmpRow["ApplyDate"].ToString().Replace("/", "-");
            ap.Fund_Name = tmpRow["Fund_Name"].ToString();
            ap.Fund_Year =tmpRow["Fund_Year"].ToString();
            ap.Fund_Category = tmpRow["Fund_Category"].ToString();

            //==2
            Organization tmpOrganization = new Organization();
            tmpOrganization.Organization_Name = tmpRow["Organization_Name"].ToString();
            tmpOrganization.Organization_ID = tmpRow["Organization_ID"].ToString();
            tmpOrganization.Organization_Type = tmpRow["Organization_Type"].ToString();
            ap.Organization = tmpOrganization;

            //3==
            ap.Subject = tmpRow["Subject"].ToString();

            //4==
            ap.StartDate = tmpRow["StartDate"].ToString().Replace("/", "-");

            //5==
            ap.EndDate = tmpRow["EndDate"].ToString().Replace("/", "-");

            //6==
            ap.Budget_SelfProvided = StrFun.atoi(tmpRow["Budget_SelfProvided"]).ToString();
            // Both budget parts pass through StrFun.atoi and back to text; Budget_Total is not
            // mapped, because Application has no property for it.
            ap.Budget_Applied = StrFun.atoi(tmpRow["Budget_Applied"]).ToString();

            //7==
            if (tmpRow["ExternalSubsidy_UnitName_Amount"].ToString().Length > 0)
            {
                List<ExternalSubsidy> tmpExternalSubsidyCollect = new List<ExternalSubsidy>();

                // The column packs entries as <row>name,amount</row>. For example,
                // <row>A,100</row><row>B,200</row> becomes A,100@B,200@, which splits into A,100,
                // then B,200, then a trailing empty entry that the length check skips.
                string[] tmpEntries = tmpRow["ExternalSubsidy_UnitName_Amount"].ToString().Replace("<row>", "").Replace("</row>", "@").Trim().Split('@');

                for (int i = 0; i < tmpEntries.Length; i++)
                {
                    if (tmpEntries[i].Length > 0)
                    {
                        ExternalSubsidy tmpExternalSubsidy = new ExternalSubsidy();
                        // Each entry must contain at least one comma, because the second field is
                        // read without a check.
                        string[] tmpFields = tmpEntries[i].Split(',');
                        tmpExternalSubsidy.ExternalSubsidy_UnitName = tmpFields[0];
                        tmpExternalSubsidy.ExternalSubsidy_Amount = StrFun.atoi(tmpFields[1]).ToString();

                        tmpExternalSubsidyCollect.Add(tmpExternalSubsidy);
                    }
                }
                ap.ExternalSubsidyCollect = tmpExternalSubsidyCollect;
            }


            //8
            if (!string.IsNullOrWhiteSpace(tmpRow["AccountingReport"].ToString())) 
            ap.AccountingReport = tmpRow["AccountingReport"].ToString();

            //9
            if (!string.IsNullOrWhiteSpace(tmpRow["AuditAgency"].ToString())) 
            ap.AuditAgency = tmpRow["AuditAgency"].ToString();

            //10
            if (!string.IsNullOrWhiteSpace(tmpRow["Approval_Reference"].ToString()))
            {
                // Approval_Date is read only when a reference exists, so a date without a
                // reference is not sent.
                ap.Approval_Reference = tmpRow["Approval_Reference"].ToString();
                ap.Approval_Date = tmpRow["Approval_Date"].ToString().Replace("/", "-");
            }

            //11
            ap.Confirm_Date = tmpRow["Confirm_Date"].ToString().Replace("/", "-");
            ap.Confirm_Amount = StrFun.atoi(tmpRow["Confirm_Amount"]).ToString();
            // A confirmed amount that converts to 0 counts as no confirmation: both date and
            // amount are set back to null, even if a date was present.
            if (ap.Confirm_Amount.Equals("0"))
            {
                ap.Confirm_Date = null;
                ap.Confirm_Amount = null;               
            }
                


            //12
            if (tmpRow["Payment_Date"].ToString().Length > 0)
            {
                List<Payment> tmpPaymentCollect = new List<Payment>();
                // Payment entries use the same <row>...</row> packing with three fields: date,
                // payer name and amount. For example, <row>D,P,300</row> gives date D, payer P and
                // amount 300.
                string[] tmpEntries = tmpRow["Payment_Date"].ToString().Replace("<row>", "").Replace("</row>", "@").Trim().Split('@');


                for (int i = 0; i < tmpEntries.Length; i++)
                {
                    if (tmpEntries[i].Length > 0)
                    {
                        Payment tmpPayment = new Payment();
                        string[] tmpFields = tmpEntries[i].Split(',');
                        
                        tmpPayment.Payment_Date = tmpFields[0].Replace("/", "-");
                        tmpPayment.Payment_Name = tmpFields[1];
                        tmpPayment.Payment_Amount = StrFun.atoi(tmpFields[2]).ToString(); 
                        // The source-fund values come from the row rather than from the entry, so
                        // every Payment of one Application shares them.
                        tmpPayment.Payment_SourceFund_Name = tmpRow["Payment_SourceFund_Name"].ToString();
                        tmpPayment.Payment_SourceFund_Year = tmpRow["Payment_SourceFund_Year"].ToString();
                        tmpPayment.Payment_SourceFund_Category = tmpRow["Payment_SourceFund_Category"].ToString();
                        
                        tmpPaymentCollect.Add(tmpPayment);
                    }
                }
               
                ap.PaymentCollect = tmpPaymentCollect;
            }



            //13
            if (!string.IsNullOrWhiteSpace(tmpRow["Verify_Date"].ToString()))
            {
                // Verify_Amount is read only when Verify_Date is not blank, so an amount without a
                // date is not sent.
                ap.Verify_Date = tmpRow["Verify_Date"].ToString().Replace("/", "-");
                ap.Verify_Amount = StrFun.atoi(tmpRow["Verify_Amount"]).ToString(); 
            }

            return ap;
        }//public Application GetAPEntity(DataRow tmpRow)
        #endregion
    }//public class XmlFormat



    #region 實體類別宣告

    /// <summary>
    /// SerializeNullObjects tells YAXLib to include properties whose value is null instead of
    /// skipping them.
    /// </summary>
    [YAXSerializableTypeAttribute(Options = YAXSerializationOptions.SerializeNullObjects)]
    public class Application
    {
        [YAXAttributeForClass]
        public string CustomID { get; set; }

        public string ApplyDate { get; set; }

        /// <summary>
        /// GetAPEntity never assigns Fund; the property provides the Fund element, on which the
        /// three Fund_ properties are written as the Name, Year and Category attributes. Budget,
        /// Approval, Confirm and Verify follow the same pattern.
        /// </summary>
        public string Fund { get; set; }

        [YAXSerializeAs("Name")]
        [YAXAttributeFor("Fund")]
        public string Fund_Name { get; set; }

        [YAXSerializeAs("Year")]
        [YAXAttributeFor("Fund")]
        public string Fund_Year { get; set; }

        [YAXSerializeAs("Category")]
        [YAXAttributeFor("Fund")]
        public string Fund_Category { get; set; }

        public Organization Organization { get; set; }

        public string Subject { get; set; }

        public string StartDate { get; set; }

        public string EndDate { get; set; }

        public string Budget { get; set; }

        [YAXSerializeAs("SelfProvided")]
        [YAXAttributeFor("Budget")]
        public string Budget_SelfProvided { get; set; }

        [YAXSerializeAs("Applied")]
        [YAXAttributeFor("Budget")]
        public string Budget_Applied { get; set; }

        /// <summary>
        /// A ReplaceNull wrapper is emitted here and removed later in TurnXMLString.
        /// </summary>
        [YAXSerializeAs("ReplaceNull")]
        public List<ExternalSubsidy>  ExternalSubsidyCollect { get; set; }

        public string AccountingReport { get; set; }

        public string AuditAgency { get; set; }

        public string Approval { get; set; }
        
        [YAXSerializeAs("Reference")]
        [YAXAttributeFor("Approval")]
        public string Approval_Reference { get; set; } 

        [YAXSerializeAs("Date")]
        [YAXAttributeFor("Approval")]
        public string Approval_Date { get; set; }

        public string Confirm { get; set; }

        [YAXSerializeAs("Date")]
        [YAXAttributeFor("Confirm")]
        public string Confirm_Date { get; set; }

        [YAXSerializeAs("Amount")]
        [YAXAttributeFor("Confirm")]
        public string Confirm_Amount { get; set; }

        [YAXSerializeAs("ReplaceNull")]
        public List<Payment> PaymentCollect { get; set; }

        public string Verify { get; set; }

        [YAXSerializeAs("Date")]
        [YAXAttributeFor("Verify")]
        public string Verify_Date { get; set; }

        [YAXSerializeAs("Amount")]
        [YAXAttributeFor("Verify")]
        public string Verify_Amount { get; set; }
    }//public class Application

    public class Organization
    {
        /// <summary>
        /// The organization name becomes the Name attribute of the Organization element, while the
        /// ID is a child element that carries Type as an attribute.
        /// </summary>
        [YAXAttributeForClass]
        [YAXSerializeAs("Name")]
        public string Organization_Name { get; set; }

        [YAXSerializeAs("ID")]
        public string Organization_ID { get; set; }

        [YAXAttributeFor("ID")]
        [YAXSerializeAs("Type")]
        public string Organization_Type { get; set; }
    }//public class Organization

    public class Payment
    {     
        /// <summary>
        /// Date, PayerName and Amount are attributes of the Payment element. SourceFund is never
        /// assigned and serves only as the child element that holds the three source-fund
        /// attributes.
        /// </summary>
        [YAXAttributeForClass]
        [YAXSerializeAs("Date")]
        public string Payment_Date { get; set; }

        [YAXAttributeForClass]
        [YAXSerializeAs("PayerName")]
        public string Payment_Name { get; set; }

        [YAXAttributeForClass]
        [YAXSerializeAs("Amount")]
        public string Payment_Amount { get; set; }
        
        [YAXSerializeAs("SourceFund")]
        public string SourceFund { get; set; }
        
        /// <summary>
        /// csv使用
        /// </summary>
        [YAXSerializeAs("Name")]
        [YAXAttributeFor("SourceFund")]
        public string Payment_SourceFund_Name { get; set; }

        /// <summary>
        /// csv使用
        /// </summary>
        [YAXSerializeAs("Year")]
        [YAXAttributeFor("SourceFund")]
        public string Payment_SourceFund_Year { get; set; }

        /// <summary>
        /// csv使用
        /// </summary>
        [YAXSerializeAs("Category")]
        [YAXAttributeFor("SourceFund")]
        public string Payment_SourceFund_Category { get; set; }
    }//public class Payment

    public class ExternalSubsidy
    {
        [YAXAttributeForClass]
        [YAXSerializeAs("UnitName")]
        public string ExternalSubsidy_UnitName { get; set; }
        [YAXAttributeForClass]
        [YAXSerializeAs("Amount")]
        public string ExternalSubsidy_Amount { get; set; }
    }//public class ExternalSubsidy

    public class Cancellation
    {
        /// <summary>
        /// A Cancellation is written as one element with CustomID, Function and Description
        /// attributes, and TurnXMLString gives a list of them the Import root.
        /// </summary>
        [YAXAttributeForClass]
        [YAXSerializeAs("CustomID")]
        public string CustomID { get; set; }
        [YAXAttributeForClass]
        [YAXSerializeAs("Function")]
        public string Function { get; set; }
        [YAXAttributeForClass]
        [YAXSerializeAs("Description")]
        public string Description { get; set; }
    }//public class Cancellation

    #endregion
}//namespace CGSSDataTransfer.DAT
