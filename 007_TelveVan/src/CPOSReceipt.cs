namespace TelveVan
{
	using System;
	using System.Xml;
	using System.Xml.Xsl;
	using System.Xml.XPath;
	using System.IO;
	using System.Reflection;
	using System.Text;

	/// <summary>
	///	Provides functionality to create receipts for sale transactions
	/// </summary>
	public sealed class CPOSReceipt
	{
		/// <summary>
		/// The path and file name to store the receipt.
		/// </summary>
		internal const String SavedFileTxt = @"C:\TelveVanReceipt.txt";
		/// <summary>
		/// An XML document that holds dictionary and merchant data for receipts.
		/// </summary>
		private XmlDocument XMLDoc;

		/// <summary>
		/// Constructor for CPOSReceipt objects.
		/// </summary>
		public CPOSReceipt() : this(new CAuthorize(CAuthorize.TRANS_TYPES.CREDIT)) {}

		/// <summary>
		/// Constructor for CPOSReceipt object that provides an instance of XmlDocument.
		/// </summary>
		/// <param name="auth">The XmlDocument representing the AUTHCAPTURE variable of 
		/// an CAuthorize object.</param>
		private CPOSReceipt(XmlDocument auth)
		{
			this.XMLDoc = new XmlDocument();
			XmlElement xmlEl;

			Assembly asm = Assembly.GetExecutingAssembly();
			// Returns null when no resource has this exact name, which makes Load fail; the name
			// is the default namespace plus the file name.
			Stream strReceipt = asm.GetManifestResourceStream("TelveVan.CPOSReceiptDictionary.xml");

			this.XMLDoc.Load(strReceipt);

			xmlEl = this.XMLDoc.DocumentElement;

			// The authorization XML is imported into the dictionary document as the last child of
			// its root, so the stylesheet sees receipt wording and transaction data in one tree;
			// ImportNode is required because a node cannot be appended across documents.
			xmlEl.AppendChild(this.XMLDoc.ImportNode(auth.DocumentElement, true));

		}


		/// <summary>
		/// Consructs CPOSReciept instance from an existing CAuthorize object
		/// </summary>
		/// <param name="objAuth">The CAuthorize object from which a CPOSReciept instance is being constructed.</param>
		public CPOSReceipt(CAuthorize objAuth) : this (objAuth.ToXml()) {}

		/// <summary>
		///External access to ToString(). Conforms to standard ToString() methods.
		/// </summary>
		/// <returns>The string representing the transaction in receipt form.</returns>
		public override string ToString()
		{
			//Uses standard receipt translator for result.
			return this.ToString("TelveVan.CPOSReceiptTranslator.xslt");
		}

		/// <summary>
		/// The string representing the results of the transaction.
		/// </summary>
		/// <param name="embeddedXsltResourceName">The cusotm XSLT. Must be embedded resource strean in local assembly.</param>
		/// <returns>The results of the custom XSLT transaction. In this case receipt layout.</returns>
		public string ToString(string embeddedXsltResourceName)
		{
			Assembly asm = Assembly.GetExecutingAssembly();
			// A name that matches no embedded resource yields a null stream, which fails when the
			// reader is built.
			Stream strXslt = asm.GetManifestResourceStream(embeddedXsltResourceName);
			return this.ToString(strXslt);
		}

		/// <summary>
		/// The string representing the results of the transaction.
		/// </summary>
		/// <param name="xsltStream">The custom XSLT stream.</param>
		/// <returns>The results of the custom XSLT transaction. In this case receipt layout.</returns>
		public string ToString(Stream xsltStream)
		{
			
			TextReader tr = new StreamReader(xsltStream,Encoding.UTF8);
			return this.ToString(tr);
		}

		/// <summary>
		/// The string representing the results of the transaction.
		/// </summary>
		/// <param name="xsltTextReader">The custom XSLT stream.</param>
		/// <returns>The results of the custom XSLT transaction. In this case receipt layout.</returns>
		public string ToString(TextReader xsltTextReader)
		{
			XmlTextReader xsltReader = new XmlTextReader(xsltTextReader);
			// With no resolver, the stylesheet cannot pull in external documents or entities while
			// it is parsed.
			xsltReader.XmlResolver = null;
			XslTransform xslt = new XslTransform();
			xslt.Load(xsltReader);

			return this.ToString(xslt);
		}

		/// <summary>
		/// The string representing the results of the transaction.
		/// </summary>
		/// <param name="xslt">The custon XSLT object transaction.</param>
		/// <returns>Results of the transaction.</returns>
		public string ToString(XslTransform xslt)
		{
			// The receipt text is built fully before it is returned, so a failed transform never
			// returns partial output.
			string strReceipt = "";
			try
			{
				StringBuilder receipt = new StringBuilder();
				
				TextWriter sw = new StringWriter(receipt);
				xslt.Transform(this.XMLDoc, null, sw);
				strReceipt += receipt.ToString();
			}
			catch(Exception ex)
			{
				// Any transform failure is rethrown as a plain Exception carrying only the
				// message; strReceipt is still empty at this point whenever Transform throws, so
				// the appended result is empty.
				throw new Exception(ex.Message + "result:" + strReceipt) ;
			}
			return strReceipt;
		}

        /// <summary>
        /// Saves processed XML to local drive:
        /// </summary>
        public void SaveXML()
        {
            this.XMLDoc.Save(@"C:\TelveVanReceipt.xml");
        }
        
        /// <summary>
		/// Saves receipt in txt format.
		/// </summary>
		public void Save()
		{
			// Overwrites any earlier receipt at this path, so only the last save can be read back.
			TextWriter tw = new StreamWriter(SavedFileTxt);
			tw.Write(this.ToString());
			tw.Close();
		}

		/// <summary>
		/// Returns the last receipt that was saved.
		/// </summary>
		/// <returns>The last receipt using the simple receipt layout.</returns>
		public static String LastReceipt()
		{
			try
			{
				TextReader tr = new StreamReader(SavedFileTxt);
				string strReceipt = tr.ReadToEnd();
				tr.Close();
				return strReceipt;
			}
			catch(Exception)
			{
				// A missing or unreadable file is reported as null rather than as an exception.
				return null;
			}
		}
	}
}
