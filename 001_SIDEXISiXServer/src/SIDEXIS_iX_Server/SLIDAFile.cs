/*
 * Appends length-prefixed binary records to a file named by FileName, and turns the records queued
 * in that file into an XML document of patients and images. NewImageOrder and NewPatientOrder
 * append records, each opened by a 16-bit total length, then a type character, zero-separated text
 * fields and a final CR LF. ConvertMailslotToXml drains the file one record at a time:
 * GetNextToken reads the first record, an Insert*_Token method merges it into the XML, and
 * DeleteFirstToken rewrites the file without that record. The file on disk is the only queue
 * state. Every step reopens it, so FileName must be set before any other call.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using Common.NET;
using System.Threading;


namespace SIDEXIS_iX_Server
{
  public class SLIDAFile
  {
    /// <summary>
    /// Path of the record file that every method reads, appends to or rewrites; it also locates the
    /// folder image files are moved out of.
    /// </summary>
    string          _strSLIDAFileName;
    Reporter        _Reporter;
    /// <summary>
    /// Set after a successful XML save; the next ConvertMailslotToXml call deletes the XML file it
    /// is given before building a new one.
    /// </summary>
    bool            _DeleteOldXmlJob;
    /// <summary>
    /// Encoding for all text written by NewImageOrder and NewPatientOrder, chosen once in the
    /// constructor.
    /// </summary>
    Encoding        _encoding;

    public string FileName {
      get
      {return _strSLIDAFileName;}
      set
      {_strSLIDAFileName=value;}
    }
    // Constructor
    public SLIDAFile() {
      // Gets the shared Reporter used for all diagnostics, warnings and exceptions in this class.
      _Reporter= Reporter.getInstance();
      _DeleteOldXmlJob=false;
      int ac=System.Text.Encoding.Default.CodePage;
      _Reporter.Diagnose("Codepage: " + ac.ToString());
      // For default code pages 949, 932 and 950 the writer keeps the ANSI default; for any other
      // it uses the current culture's OEM code page.
      if((ac==949) ||
          (ac==932) ||
          (ac==950)) {
         _encoding = System.Text.Encoding.GetEncoding(ac);
      } else {
         _encoding = System.Text.Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
      }
     }

   /// <summary>
   /// Neuer Bilderauftrag der aktuell gewählten Karteikarte
   /// </summary>
   /// <param name="data">Struktur mit Pat.-Name und Auftragsdetails</param>
   /// <returns>true wenn erfolgreich, ansonsten false wird z.B. von der Funktion IsFileAccessible() mit falsch zurückgewiesen.</returns>
    public bool NewImageOrder(TakeNewImageData data)
    {
      // Waits up to 15 seconds for the file to be openable and gives up if the file does not
      // exist, so it must already exist before orders are appended.
      if (!IsFileAccessible(_strSLIDAFileName))
        {
          return false;
        }
      using FileStream fs = new FileStream(_strSLIDAFileName, FileMode.Append, 
                    FileAccess.Write, FileShare.None);
      // Write(char[]) encodes through _encoding, so the byte counts in the size fields must be
      // taken with the same encoding.
      BinaryWriter w = new BinaryWriter(fs, _encoding);

      DateTime now = DateTime.Now;
      string strDate = now.ToString("dd.MM.yyyy");
      string strTime = now.ToString("HH:mm:ss");
      string strComputer = Environment.MachineName;
      // The starting 4 covers the 2-byte length, the 1-byte 'N' and the zero after it. Each field
      // adds its length plus its closing zero, then 1 for the empty dentist field and 2 for CR LF.
      // Example: name 5, first name 4, birth date 10, card index 3, sex 1 gives 4+6+5+11+4+2+1+2 =
      // 35.
      int size = 4;
      size += 1 + _encoding.GetByteCount(data.Name);
      size += 1 + _encoding.GetByteCount(data.FirstName);
      size += 1 + data.DateOfBirth.Length;
      size += 1 + data.ExtCardIndex.Length;
      size += 1 + data.Sex.Length;
      size += 1; //PermanentDentist
      size += 2; //KZSUM

      // The length is written as a short and read back as UInt16 by GetNextToken and
      // DeleteFirstToken, so a record must stay under 65536 bytes.
      w.Write((short) size);
      w.Write('N');
      w.Write((byte)0);
      w.Write(data.Name.ToCharArray());
      w.Write((byte)0);
      w.Write(data.FirstName.ToCharArray());
      w.Write((byte)0);
      w.Write(data.DateOfBirth.ToCharArray());
      w.Write((byte)0);
      w.Write(data.ExtCardIndex.ToCharArray());
      w.Write((byte)0);
      w.Write(data.Sex.ToCharArray());
      w.Write((byte)0);
      w.Write((byte)0); //PermanentDentist
      w.Write((byte)13);
      w.Write((byte)10);

      // Log-Zeile für SIDEXIS
      size = 4;
      // The 'A' record repeats the patient fields and adds machine name, date and time. The extra
      // 3 matches the three zero bytes written after the time's own zero, and the final 2 matches
      // CR LF.
      size += 1 + _encoding.GetByteCount(data.Name);
      size += 1 + _encoding.GetByteCount(data.FirstName);
      size += 1 + data.DateOfBirth.Length;
      size += 1 + data.ExtCardIndex.Length;
      size += 1 + strComputer.Length;
      size += 1 + strDate.Length;
      size += 1 + strTime.Length;
      size += 3;
      size += 2; //KZSUM

      w.Write((short) size);
      w.Write('A');
      w.Write((byte)0);
      w.Write(data.Name.ToCharArray());
      w.Write((byte)0);
      w.Write(data.FirstName.ToCharArray());
      w.Write((byte)0);
      w.Write(data.DateOfBirth.ToCharArray());
      w.Write((byte)0);
      w.Write(data.ExtCardIndex.ToCharArray());
      w.Write((byte)0);
      w.Write(strComputer.ToCharArray());
      w.Write((byte)0);
      w.Write(strDate.ToCharArray());
      w.Write((byte)0);
      w.Write(strTime.ToCharArray());
      w.Write((byte)0);
      w.Write((byte)0);
      w.Write((byte)0);
      w.Write((byte)0);
      w.Write((byte)13);
      w.Write((byte)10);

      string strImageType = data.ImageType;
      // Image types that are not exactly 4 characters are trimmed and prefixed by two spaces, e.g.
      // "PX" becomes "  PX"; the size below uses the adjusted string.
      if (strImageType.Length!=4) {
        strImageType="  "+strImageType.Trim();
      }
      size = 4;
      size += 1 + data.OrderNo.Length;
      size += 1 + _encoding.GetByteCount(data.Name);
      size += 1 + _encoding.GetByteCount(data.FirstName);
      size += 1 + data.DateOfBirth.Length;
      size += 1 + data.ExtCardIndex.Length;
      size += 1 + data.Sex.Length;
      size += 1 + data.Pregnancy.Length;
      size += 1 + strImageType.Length;
      size += 1 + data.Reason.Length;
      size += 1 + strComputer.Length;
      size += 1 + strDate.Length;
      size += 1 + strTime.Length;
      // After the time's own zero, 2 accounts for the two extra zero bytes and the final 2 for CR
      // LF.
      size += 2;
      size += 2; //KZSUM

      w.Write((short) size);
      w.Write('X');
      w.Write((byte)0);
      w.Write(data.OrderNo.ToCharArray());
      w.Write((byte)0);
      w.Write(data.Name.ToCharArray());
      w.Write((byte)0);
      w.Write(data.FirstName.ToCharArray());
      w.Write((byte)0);
      w.Write(data.DateOfBirth.ToCharArray());
      w.Write((byte)0);
      w.Write(data.ExtCardIndex.ToCharArray());
      w.Write((byte)0);
      w.Write(data.Sex.ToCharArray());
      w.Write((byte)0);
      w.Write(data.Pregnancy.ToCharArray());
      w.Write((byte)0);
      w.Write(strImageType.ToCharArray());
      w.Write((byte)0);
      w.Write(data.Reason.ToCharArray());
      w.Write((byte)0);
      w.Write(strComputer.ToCharArray());
      w.Write((byte)0);
      w.Write(strDate.ToCharArray());
      w.Write((byte)0);
      w.Write(strTime.ToCharArray());
      w.Write((byte)0);
      w.Write((byte)0);
      w.Write((byte)0);
      w.Write((byte)13);
      w.Write((byte)10);

      // Closing the writer also closes fs; the using declaration disposes it again at method end.
      w.Flush();
      w.Close();
      fs.Close();

      return true ;

    }

   /// <summary>
   /// Neue Karteikarte mit Stammdaten und CDI
   /// </summary>
   /// <param name="data">Struktur mit den Stammdaten</param>
   /// <returns>true wenn erfolgreich, ansonsten false wird z.B. von der Funktion IsFileAccessible() mit falsch zurückgewiesen.</returns>
    public bool NewPatientOrder(PatientData data)
    {
      // Same file checks and layout as NewImageOrder's 'N' record, but here the dentist field
      // carries text.
      if (!IsFileAccessible(_strSLIDAFileName))
      {
         return false;
      }
      using FileStream fs = new FileStream(_strSLIDAFileName, FileMode.Append, 
                                    FileAccess.Write, FileShare.None);
      BinaryWriter w = new BinaryWriter(fs, _encoding);

      int size = 4;
      size += 1 + _encoding.GetByteCount(data.Name);
      size += 1 + _encoding.GetByteCount(data.FirstName);
      size += 1 + data.DateOfBirth.Length;
      size += 1 + data.ExtCardIndex.Length;
      size += 1 + data.Sex.Length;
      // Counted in encoded bytes because the dentist text is written through _encoding; the final
      // 2 matches CR LF.
      size += 1 + _encoding.GetByteCount(data.PermanentDentist);
      size += 2;

      w.Write((short) size);
      w.Write('N');
      w.Write((byte)0);
      w.Write(data.Name.ToCharArray());
      w.Write((byte)0);
      w.Write(data.FirstName.ToCharArray());
      w.Write((byte)0);
      w.Write(data.DateOfBirth.ToCharArray());
      w.Write((byte)0);
      w.Write(data.ExtCardIndex.ToCharArray());
      w.Write((byte)0);
      w.Write(data.Sex.ToCharArray());
      w.Write((byte)0);
      w.Write(data.PermanentDentist.ToCharArray());
      w.Write((byte)0);
      w.Write((byte)13);
      w.Write((byte)10);

      w.Flush();
      w.Close();
      fs.Close();

      return true ;
    }

   /// <summary>
   /// SLIDA-Daten Extrahieren und einfügen in XML-Struktur
   /// </summary>
   /// <param name="strXMLFile">Bilderauftragsdatei ist eine XML-Datei</param>
   /// <param name="strFilter">Die Auftragsnummer kann benutzt werden um einen ganz bestimmten Bilderauftrag zu übernehmen. Ein Stern übernimmt alle Aufträge</param>
    public bool ConvertMailslotToXml(string strXMLFile, string strFilter)
    {
      // Both checks must pass before the file is drained. IsFileAccessible waits for a lock to
      // clear and WaitForFileIdle waits for the size to stop growing.
      if (!IsFileAccessible(_strSLIDAFileName))
      {
         return false;
      }
      if (!WaitForFileIdle(_strSLIDAFileName))
      {
         return false;
      }

      // Removes the XML produced by the previous successful run before a new document is built for
      // the same path.
      if (_DeleteOldXmlJob)
      {
         // Handle to the Old the previous Xml-Job to delete it
         _DeleteOldXmlJob=false;
         if (System.IO.File.Exists(strXMLFile)) {
           System.IO.File.Delete(strXMLFile);
         }
      }

      // userFolder aus XML-Dateipfad isolieren
      string strUserFolder=System.IO.Path.GetDirectoryName(strXMLFile);

      // The document always starts empty with a PATIENTS root; records merge into it by matching
      // NAME and image NUMBER text.
      XmlDocument xmlDoc= new XmlDocument();
      XmlDeclaration xmlDec=xmlDoc.CreateXmlDeclaration("1.0", "utf-8", null);
      XmlElement rootNode=xmlDoc.CreateElement("PATIENTS");
      xmlDoc.InsertBefore(xmlDec, xmlDoc.DocumentElement);
      xmlDoc.AppendChild(rootNode);

      // The loop ends only when GetNextToken returns null. That happens once DeleteFirstToken has
      // removed the last record and the emptied file has been consumed, so the file no longer
      // exists.
      SLIDAToken token = GetNextToken();
      bool result = false;
      // Unknown type characters and the unset token returned for an empty file fall through the
      // switch, but they still pass through DeleteFirstToken.
      while (token!=null)
      {
         switch (token.TokenType)
         {
            case 'I':
               InsertI_Token(ref xmlDoc, token, strFilter);
               break;
            case 'T':
               InsertT_Token(ref xmlDoc, token, strFilter);
               break;
            case 'N':
               InsertN_Token(ref xmlDoc, token, strFilter);
               break;
            case 'M':
               // Only 'M' records decide the result; the return values of the other inserts are
               // ignored.
               result |= InsertM_Token(ref xmlDoc, token, strFilter, strUserFolder);
               break;
         }
         // Each record is removed after processing, whether or not its insert succeeded, so a
         // rejected record is not retried.
         DeleteFirstToken();
         token = GetNextToken();
      }
      // The XML is saved only if at least one 'M' record was applied. Otherwise the whole folder
      // holding the record file is emptied, including the file itself and any image files.
      if (result)
      {
         xmlDoc.Save(strXMLFile);
         _DeleteOldXmlJob=true;
      }
      else
      {
         _Reporter.Diagnose("Delete: " + _strSLIDAFileName);
         DeleteFolderContent(Path.GetDirectoryName(_strSLIDAFileName));
      }
      return result;
    }


    /// <summary>
    /// Daten aus MailSlot in ein Zwischenpuffer verwalten
    /// Der erste Satz wird als Token zurückgeben ( PolyMorph )
    /// </summary>
    public SLIDAToken GetNextToken()
    {
      // A missing or still-locked file yields null, which ends ConvertMailslotToXml's loop.
      if (!IsFileAccessible(_strSLIDAFileName))
      {
         return null;
      }
        // Each call opens the file afresh and reads only the first record; nothing is consumed
        // until DeleteFirstToken rewrites the file.
        BinaryReader r = new BinaryReader(File.OpenRead(_strSLIDAFileName));
        try
        {
            SLIDAToken token = new SLIDAToken();
            // On an empty file a token is still returned, without SetToken being called.
            if (r.PeekChar()!= -1)
            {
               ushort size = r.ReadUInt16();
               char t = r.ReadChar();
               // 2 length bytes plus 1 type byte plus size-3 bytes equals the whole record. The
               // data starts with the zero after the type, so splitting it on zeros leaves index 0
               // empty and the first field at index 1.
               byte[] data = r.ReadBytes(size-3);
               token.SetToken(t, data, size);
            }
            // A record shorter than its length field throws EndOfStreamException, which is caught
            // below and turned into null.
            r.Close(); r = null;
            return token;
        }
        catch (EndOfStreamException)
        {
            r.Close();
        }
        return null;
    }




   /// <summary>
   /// Bildinformation - Token zum XML-Dokument hinzufügen
   /// </summary>
   /// <param name="xmlDoc">XML Dokument falls benötigt, wird er am besten mit Pass in Reference übergeben</param>
   /// <param name="token">neuer Datensatz als Stream Objekt, dieser wird in XML-Struktur aktualisiert</param>
   /// <param name="strFilter">Die Auftragsnummer kann benutzt werden um einen ganz bestimmten Bilderauftrag zu übernehmen. Ein Stern übernimmt alle Aufträge</param>
   /// <returns>falls erfolgreich true, ansonsten false</returns>
    public bool InsertI_Token(ref XmlDocument xmlDoc, SLIDAToken token, string strFilter)
    {
      // Token-Daten dekodieren
      string s = System.Text.Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage).GetString(token.rgToken);
      // Indices 1 to 4 hold the patient fields and 5 to 14; fewer fields make the indexing throw
      // IndexOutOfRangeException.
      string[] StringTokens = s.Split('\0');
      XmlNode xmlNode=null;
      string xpathString="";
      // With any filter other than "*" nothing is added and true is still returned.
      if (strFilter.CompareTo("*") == 0)
      {
         XmlNode xmlParent=xmlDoc.SelectSingleNode("/PATIENTS");
         // Patients are matched on NAME text alone; the first PATIENT with a matching NAME is
         // reused and its other fields are left as they are.
         xpathString="/PATIENTS/PATIENT/NAME[text() = " + XPathLiteral(StringTokens[1]) + "]";
         // the parent of the NAME element is the patient, if available
         xmlNode=xmlDoc.SelectSingleNode(xpathString)?.ParentNode;
         if (xmlNode==null)
         {
            // Add Patient
            xmlNode=AddElement("PATIENT", "", xmlParent);
            XmlElement tmpNode=xmlDoc.CreateElement("NAME");
            tmpNode.InnerText=StringTokens[1];
            xmlNode.AppendChild(tmpNode);
            tmpNode=xmlDoc.CreateElement("FIRSTNAME");
            tmpNode.InnerText=StringTokens[2];
            xmlNode.AppendChild(tmpNode);
            tmpNode=xmlDoc.CreateElement("DATEOFBIRTH");
            tmpNode.InnerText=StringTokens[3];
            xmlNode.AppendChild(tmpNode);
            tmpNode=xmlDoc.CreateElement("EXTCARDINDEX");
            tmpNode.InnerText=StringTokens[4];
            xmlNode.AppendChild(tmpNode);
         }
         // Check for existant IMAGES Element, else create a new one
         XmlNode xmlChild=xmlNode.SelectSingleNode("IMAGES");
         // One IMAGES container per patient; every 'I' record appends a new IMAGE without checking
         // for a duplicate NUMBER.
         if (xmlChild==null)
         {
            XmlElement tmpNode=xmlDoc.CreateElement("IMAGES");
            xmlNode=xmlNode.AppendChild(tmpNode);
         }
         else
         {
            xmlNode=xmlChild;
         }
         // New Imageelement to add
         XmlElement imgNode=xmlDoc.CreateElement("IMAGE");
         xmlNode=xmlNode.AppendChild(imgNode);
         XmlElement newNode=xmlDoc.CreateElement("NUMBER");
         newNode.InnerText=StringTokens[5];
         xmlNode.AppendChild(newNode);
         newNode=xmlDoc.CreateElement("TYPE");
         newNode.InnerText=StringTokens[6];
         xmlNode.AppendChild(newNode);
         newNode=xmlDoc.CreateElement("DATEOFIMAGE");
         newNode.InnerText=StringTokens[7];
         xmlNode.AppendChild(newNode);
         newNode=xmlDoc.CreateElement("TIMEOFIMAGE");
         newNode.InnerText=StringTokens[8];
         xmlNode.AppendChild(newNode);
         newNode=xmlDoc.CreateElement("RESPONSIBLEPERSON");
         newNode.InnerText=StringTokens[9];
         xmlNode.AppendChild(newNode);
         newNode=xmlDoc.CreateElement("REASON");
         newNode.InnerText=StringTokens[10];
         xmlNode.AppendChild(newNode);
         newNode=xmlDoc.CreateElement("DIAGNOSIS");
         newNode.InnerText=StringTokens[11];
         xmlNode.AppendChild(newNode);
         newNode=xmlDoc.CreateElement("RADIATIONTIME");
         newNode.InnerText=StringTokens[12];
         xmlNode.AppendChild(newNode);
         newNode=xmlDoc.CreateElement("VOLTAGE");
         newNode.InnerText=StringTokens[13];
         xmlNode.AppendChild(newNode);
         newNode=xmlDoc.CreateElement("CURRENT");
         newNode.InnerText=StringTokens[14];
         xmlNode.AppendChild(newNode);
      }
      return true;
    }

   /// <summary>
   /// Patienteninformation - Kopfsatztyp zum XML-Dokument hinzufügen
   /// </summary>
   /// <param name="xmlDoc">XML Dokument falls benötigt, wird er am besten mit Pass in Reference übergeben</param>
   /// <param name="token">neuer Datensatz als Stream Objekt, dieser wird in XML-Struktur aktualisiert</param>
   /// <param name="strFilter">Die Auftragsnummer kann benutzt werden um einen ganz bestimmten Bilderauftrag zu übernehmen. Ein Stern übernimmt alle Aufträge</param>
   /// <returns>falls erfolgreich true, ansonsten false</returns>
    public bool InsertT_Token(ref XmlDocument xmlDoc, SLIDAToken token, string strFilter)
    {
      // Token-Daten dekodieren

      string s = System.Text.Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage).GetString(token.rgToken);
      // Decoding always uses the OEM code page, independent of _encoding. Field 1 is the order
      // number, 2 to 5 and 7 the patient fields, 6 and 9 to 17 the image fields; index 8 is not
      // read.
      string[] StringTokens = s.Split('\0');
      // With a specific filter, only records whose order number equals the filter numerically are
      // inserted. A non-numeric filter or order number makes Convert.ToInt64 throw, which leaves
      // ConvertMailslotToXml.
      if (strFilter.CompareTo("*") != 0)
      {
         long strOrderno=System.Convert.ToInt64(strFilter);
         ulong Orderno=(ulong)System.Convert.ToInt64(StringTokens[1]);
         if (strOrderno != (long)Orderno)
         {
            _Reporter.Diagnose("Expected orderno:" + strFilter + " (received:" + StringTokens[1]);
            return false;
         }
      }
      XmlNode xmlParent=xmlDoc.SelectSingleNode("/PATIENTS");
      string xpathString="/PATIENTS/PATIENT/NAME[text() = " + XPathLiteral(StringTokens[2]) + "]";
      // This finds the NAME element, not the PATIENT; the else branch below climbs to its parent.
      XmlNode xmlNode=xmlDoc.SelectSingleNode(xpathString);
      if (xmlNode==null)
      {
         // Add Patient
         xmlNode=AddElement("PATIENT", "", xmlParent);
         XmlElement tmpNode=xmlDoc.CreateElement("NAME");
         tmpNode.InnerText=StringTokens[2];
         xmlNode.AppendChild(tmpNode);
         tmpNode=xmlDoc.CreateElement("FIRSTNAME");
         tmpNode.InnerText=StringTokens[3];
         xmlNode.AppendChild(tmpNode);
         tmpNode=xmlDoc.CreateElement("DATEOFBIRTH");
         tmpNode.InnerText=StringTokens[4];
         xmlNode.AppendChild(tmpNode);
         tmpNode=xmlDoc.CreateElement("EXTCARDINDEX");
         tmpNode.InnerText=StringTokens[5];
         xmlNode.AppendChild(tmpNode);
         tmpNode=xmlDoc.CreateElement("SEX");
         tmpNode.InnerText=StringTokens[7];
         xmlNode.AppendChild(tmpNode);
         //Permanentdentist may be extended
         tmpNode=xmlDoc.CreateElement("PERMANENTDENTIST");
         xmlNode.AppendChild(tmpNode);
         //IMAGES may by extended
         tmpNode=xmlDoc.CreateElement("IMAGES");
         xmlNode=xmlNode.AppendChild(tmpNode);
      }
      else
      {
         // An existing patient keeps its details; only a missing IMAGES container is created.
         XmlNode parentnode=xmlNode.ParentNode;
         // Check for existant IMAGES Element, else create a new one
         xmlNode=parentnode.SelectSingleNode("IMAGES");
         if (xmlNode==null)
         {
            XmlElement tmpNode=xmlDoc.CreateElement("IMAGES");
            xmlNode=parentnode.AppendChild(tmpNode);
         }
      }
      XmlElement n=xmlDoc.CreateElement("IMAGE");
      xmlNode=xmlNode.AppendChild(n);
      XmlElement newNode=xmlDoc.CreateElement("ORDERNO");
      // Unlike 'I' records, 'T' records store the order number on the IMAGE, which InsertM_Token's
      // filtered path relies on.
      newNode.InnerText=StringTokens[1];
      xmlNode.AppendChild(newNode);
      newNode=xmlDoc.CreateElement("NUMBER");
      newNode.InnerText=StringTokens[6];
      xmlNode.AppendChild(newNode);
      newNode=xmlDoc.CreateElement("TYPE");
      newNode.InnerText=StringTokens[9];
      xmlNode.AppendChild(newNode);
      newNode=xmlDoc.CreateElement("DATEOFIMAGE");
      newNode.InnerText=StringTokens[10];
      xmlNode.AppendChild(newNode);
      newNode=xmlDoc.CreateElement("TIMEOFIMAGE");
      newNode.InnerText=StringTokens[11];
      xmlNode.AppendChild(newNode);
      newNode=xmlDoc.CreateElement("RESPONSIBLEPERSON");
      newNode.InnerText=StringTokens[12];
      xmlNode.AppendChild(newNode);
      newNode=xmlDoc.CreateElement("REASON");
      newNode.InnerText=StringTokens[13];
      xmlNode.AppendChild(newNode);
      newNode=xmlDoc.CreateElement("DIAGNOSIS");
      newNode.InnerText=StringTokens[14];
      xmlNode.AppendChild(newNode);
      newNode=xmlDoc.CreateElement("RADIATIONTIME");
      newNode.InnerText=StringTokens[15];
      xmlNode.AppendChild(newNode);
      newNode=xmlDoc.CreateElement("VOLTAGE");
      newNode.InnerText=StringTokens[16];
      xmlNode.AppendChild(newNode);
      newNode=xmlDoc.CreateElement("CURRENT");
      newNode.InnerText=StringTokens[17];
      xmlNode.AppendChild(newNode);
      return true;
    }

    /// <summary>
   /// Patienteninformation - ChartToken / CDI zum XML-Dokument hinzufügen
   /// </summary>
   /// <param name="xmlDoc">XML Dokument falls benötigt, wird er am besten mit Pass in Reference übergeben</param>
   /// <param name="token">neuer Datensatz als Stream Objekt, dieser wird in XML-Struktur aktualisiert</param>
   /// <param name="strFilter">Die Auftragsnummer kann benutzt werden um einen ganz bestimmten Bilderauftrag zu übernehmen. Ein Stern übernimmt alle Aufträge</param>
   /// <returns>falls erfolgreich true, ansonsten false</returns>
    public bool InsertN_Token(ref XmlDocument xmlDoc, SLIDAToken token, string strFilter)
    {
      // Token-Daten dekodieren
      string s = System.Text.Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage).GetString(token.rgToken);
      string[] StringTokens = s.Split('\0');
      string xpathString="";
      // Only with the "*" filter, and only when no PATIENT has this NAME, is a patient created
      // from fields 1 to 6; an existing patient is never updated.
      if (strFilter.CompareTo("*") == 0)
      {
        XmlNode xmlParent=xmlDoc.SelectSingleNode("/PATIENTS");
        xpathString="/PATIENTS/PATIENT/NAME[text() = " + XPathLiteral(StringTokens[1]) + "]";
        XmlNode xmlNode=xmlDoc.SelectSingleNode(xpathString);
        if (xmlNode==null)
        {
          // Add Patient
          xmlNode=AddElement("PATIENT", "", xmlParent);
          XmlElement tmpNode=xmlDoc.CreateElement("NAME");
          tmpNode.InnerText=StringTokens[1];
          xmlNode.AppendChild(tmpNode);
          tmpNode=xmlDoc.CreateElement("FIRSTNAME");
          tmpNode.InnerText=StringTokens[2];
          xmlNode.AppendChild(tmpNode);
          tmpNode=xmlDoc.CreateElement("DATEOFBIRTH");
          tmpNode.InnerText=StringTokens[3];
          xmlNode.AppendChild(tmpNode);
          tmpNode=xmlDoc.CreateElement("EXTCARDINDEX");
          tmpNode.InnerText=StringTokens[4];
          xmlNode.AppendChild(tmpNode);
          tmpNode=xmlDoc.CreateElement("SEX");
          tmpNode.InnerText=StringTokens[5];
          xmlNode.AppendChild(tmpNode);
          tmpNode=xmlDoc.CreateElement("PERMANENTDENTIST");
          tmpNode.InnerText=StringTokens[6];
          xmlNode.AppendChild(tmpNode);
          _Reporter.Diagnose(string.Format("N: {0},{1} ", StringTokens[1], StringTokens[2]));
        }
      }
      return true;
    }


   /// <summary>
   /// Neuer Bilderauftrag erhalten, wird umgehend geliefert und für den XML-Versand eingetragen
   /// </summary>
   /// <param name="xmlDoc">XML Dokument falls benötigt, wird er am besten mit Pass in Reference übergeben</param>
   /// <param name="token">neuer Datensatz als Stream Objekt, dieser wird in XML-Struktur aktualisiert</param>
   /// <param name="strFilter">Die Auftragsnummer kann benutzt werden um einen ganz bestimmten Bilderauftrag zu übernehmen. Ein Stern übernimmt alle Aufträge</param>
   /// <param name="strUserFolder">Zielordner, in den die Bilddatei verschoben wird</param>
   /// <returns>falls erfolgreich true, ansonsten false</returns>
    public bool InsertM_Token(ref XmlDocument xmlDoc, SLIDAToken token, string strFilter, string strUserFolder)
    {
      // Kept only for the diagnostic dump when no IMAGE is found; it is refreshed before each
      // lookup below.
      string doc = xmlDoc.OuterXml;

      string s = System.Text.Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage).GetString(token.rgToken);
      string[] StringTokens = s.Split('\0');
      XmlNode xmlNode = null;
      XmlNode xmlPatNode = null;
      string xpathString="";
      // Field 12 is the image number used to find or create the IMAGE; field 9 is the image file
      // name and field 8 the dentist value.
      string findStr = StringTokens[12];
      // With "*" a missing patient or image is created. With a specific filter the image must
      // already exist, normally from a 'T' record earlier in the same run.
      if (strFilter.CompareTo("*") == 0)
      {
        XmlNode xmlParent=xmlDoc.SelectSingleNode("/PATIENTS");
        xpathString="/PATIENTS/PATIENT/NAME[text() = " + XPathLiteral(StringTokens[1]) + "]";
        xmlPatNode=xmlDoc.SelectSingleNode(xpathString);
        // A PATIENT created here gets no NAME or other detail children, so later name lookups will
        // not find it.
        if (xmlPatNode==null)
        {
          // Add Patient
          xmlPatNode=AddElement("PATIENT", "", xmlParent);
        }
        else
        {
          xmlPatNode=xmlPatNode.ParentNode;
        }
        // The image number is searched across all patients, so an existing IMAGE under another
        // patient is used even if the name differs.
        xpathString="/PATIENTS/PATIENT/IMAGES/IMAGE/NUMBER[text() = " + XPathLiteral(findStr) + "]";
        xmlNode=xmlDoc.SelectSingleNode(xpathString);
        if (xmlNode==null)
        {
          // Add Image
          XmlElement tmpNode;
          // Search for Childnode IMAGES, create new if not exist
          XmlNode xmlImagesNode=xmlPatNode.SelectSingleNode("IMAGES");
          if (xmlImagesNode==null)
          {
            tmpNode=xmlDoc.CreateElement("IMAGES");
            xmlPatNode=xmlPatNode.AppendChild(tmpNode);
          }
          else
          {
             xmlPatNode=xmlImagesNode;
          }
          tmpNode=xmlDoc.CreateElement("IMAGE");
          // The new IMAGE gets NUMBER, TYPE, date, time and responsible person from fields 12, 5,
          // 6, 7 and 8; the remaining elements stay empty.
          xmlPatNode=xmlPatNode.AppendChild(tmpNode);

          tmpNode=xmlDoc.CreateElement("ORDERNO");
          xmlPatNode.AppendChild(tmpNode);
          tmpNode=xmlDoc.CreateElement("NUMBER");
          tmpNode.InnerText=StringTokens[12];
          xmlPatNode.AppendChild(tmpNode);
          tmpNode=xmlDoc.CreateElement("TYPE");
          tmpNode.InnerText=StringTokens[5];
          xmlPatNode.AppendChild(tmpNode);
          tmpNode=xmlDoc.CreateElement("DATEOFIMAGE");
          tmpNode.InnerText=StringTokens[6];
          xmlPatNode.AppendChild(tmpNode);
          tmpNode=xmlDoc.CreateElement("TIMEOFIMAGE");
          tmpNode.InnerText=StringTokens[7];
          xmlPatNode.AppendChild(tmpNode);
          tmpNode=xmlDoc.CreateElement("RESPONSIBLEPERSON");
          tmpNode.InnerText=StringTokens[8];
          xmlPatNode.AppendChild(tmpNode);
          tmpNode=xmlDoc.CreateElement("REASON");
          xmlPatNode.AppendChild(tmpNode);
          tmpNode=xmlDoc.CreateElement("DIAGNOSIS");
          xmlPatNode.AppendChild(tmpNode);
          tmpNode=xmlDoc.CreateElement("RADIATIONTIME");
          xmlPatNode.AppendChild(tmpNode);
          tmpNode=xmlDoc.CreateElement("VOLTAGE");
          xmlPatNode.AppendChild(tmpNode);
          tmpNode=xmlDoc.CreateElement("CURRENT");
          xmlPatNode.AppendChild(tmpNode);

          doc = xmlDoc.OuterXml;
          // The IMAGE just appended is found again through the same search, and its parent gives
          // the IMAGE element.
          xpathString="/PATIENTS/PATIENT/IMAGES/IMAGE/NUMBER[text() = " + XPathLiteral(findStr) + "]";
          xmlNode=xmlDoc.SelectSingleNode(xpathString);
          xmlNode=xmlNode.ParentNode;
        }
        else
        {
          xmlNode=xmlNode.ParentNode;
        }
      }
      else
      {
        doc = xmlDoc.OuterXml;
        // This path only looks up an existing IMAGE by its NUMBER child and never creates one.
        xpathString="/PATIENTS/PATIENT/IMAGES/IMAGE[NUMBER = " + XPathLiteral(findStr) + "]";
        xmlNode=xmlDoc.SelectSingleNode(xpathString);
      }
      // Without a matching IMAGE, the number and the whole current XML are logged and the record
      // is rejected without moving any file.
      if (xmlNode == null)
      {
        _Reporter.Diagnose("ImageNumber=" + findStr);
        _Reporter.Diagnose("XML:" + doc);
        return false;
      }

      // Target path of the image file in the user folder
      string newFilename = Path.Combine(strUserFolder, StringTokens[9]);
      // Move the image file out of the mailslot folder
      string strMailslotFolder = Path.GetDirectoryName(_strSLIDAFileName);
      string oldFilename = Path.Combine(strMailslotFolder, StringTokens[9]);
      // Field 9 must resolve inside both folders, so names that climb out with ".." or are
      // absolute are rejected before any file is touched.
      if (!IsInsideFolder(strUserFolder, newFilename) || !IsInsideFolder(strMailslotFolder, oldFilename))
      {
        _Reporter.Diagnose("Invalid image file name: " + StringTokens[9]);
        return false;
      }

      // The file attribute is added before the move, so a failed File.Move leaves the attribute
      // set and the exception propagates to the caller.
      XmlAttribute attribute = xmlDoc.CreateAttribute("file");
      attribute.Value = StringTokens[9];
      xmlNode.Attributes.Append(attribute);

      // An earlier copy in the user folder is replaced; File.Move throws if the target still
      // exists.
      if (File.Exists(newFilename))
      {
        File.Delete(newFilename);
      }
      File.Move(oldFilename, newFilename);
      // For filtered runs the patient is reached via IMAGE, IMAGES, PATIENT, and field 8 is
      // written as its PERMANENTDENTIST.
      if (strFilter.CompareTo("*") != 0)
      {
        xmlPatNode=xmlNode.ParentNode;
        xmlPatNode=xmlPatNode.ParentNode;
        SetElement("PERMANENTDENTIST", StringTokens[8], xmlPatNode);
      }
      return true;
    }


   /// <summary>
   /// Erstes Token entfernen und das File aktualisieren
   /// </summary>
    public void DeleteFirstToken()
    {
      // ersten Datensatz entfernen
      ushort size=0;
      // A missing file is left alone, which is how the drain loop finishes quietly after the last
      // record.
      if (File.Exists(_strSLIDAFileName))
      {
         // The file is renamed to a .backup copy first, so the original name is free to be
         // recreated with the remaining records.
         string cpystr=Path.ChangeExtension(_strSLIDAFileName, "backup");
         if (File.Exists(cpystr))
         {
            File.Delete(cpystr);
         }
         File.Move(_strSLIDAFileName, cpystr);
         FileInfo fi=new FileInfo(cpystr);
         FileStream f2 = File.OpenRead(cpystr);
         BinaryReader infile2 = new BinaryReader(f2);		// reader mit dem stream verknüpfen

         try
         {
            // With an empty backup no new file is created, so the record file disappears.
            if (infile2.PeekChar()!= -1)
            {
               size = infile2.ReadUInt16();
               // The remaining size-2 bytes complete the first record, so the reader then stands
               // at the start of the second.
               byte[] data = infile2.ReadBytes(size-2);
               FileStream outStrm = new FileStream(_strSLIDAFileName, FileMode.Create);
               BinaryWriter outfile = new BinaryWriter(outStrm);
               // Everything after the first record is copied. Example: a 100-byte file whose first
               // record has length 35 yields a new 65-byte file. With one record left, an empty
               // file is written.
               long len=fi.Length-size;
               outfile.Write(infile2.ReadBytes(((int)len)));
               outfile.Close();outStrm.Close();
               infile2.Close(); infile2=null;
            }
            f2.Close();
            f2.Dispose(); f2=null;
            // The backup is deleted only on success. On an exception it stays and the error is
            // logged and rethrown, and the record file may then be missing or partly written.
            File.Delete(cpystr);
         }
         catch (Exception ex)
         {
            _Reporter.Exception("Tokenhandling Exception: ", ex);
            throw ex;
         }
      }
    }

    /// <summary>
    /// Returns false for a missing file or for any exception while polling, which stops
    /// ConvertMailslotToXml.
    /// </summary>
    private bool WaitForFileIdle(string strPath)
    {
      // Prove existancy of File
      if (!File.Exists(strPath))
      {
        return false;
      }
      try
      {
        FileInfo fi = new FileInfo(strPath);
        long lastLen=-1;
        // Polls every 2 seconds until the size stops growing. Example: 100 then 150 then 150 bytes
        // takes two sleeps, about 4 seconds; at least one sleep always happens.
        while (lastLen < fi.Length)
        {
          lastLen=fi.Length;
          Thread.Sleep(2000);
          fi.Refresh();
          _Reporter.Diagnose("wait... " + lastLen.ToString() + "|" + fi.Length.ToString());
        }
      }
      catch (Exception ex)
      {
        _Reporter.Exception(ex);
        return false;
      }
      return true;
    }

    /// <summary>
    /// Shared gate for all record-file operations: false if the file is absent or stays unopenable
    /// for more than 15 seconds.
    /// </summary>
    public bool IsFileAccessible(string strPath)
    {
      // Prove existancy of File
      if (!File.Exists(strPath))
      {
        return false;
      }
      FileStream fileStream = null;
      // Nach spätestens 15 Sekunden wird abgebrochen, wenn die Datei noch gesperrt ist.
      DateTime firstTick=DateTime.Now;
      while (fileStream == null)
      {
        try
        {
          // File.Open with only a mode requests read-write access without sharing, so any other
          // open handle counts as a lock.
          fileStream = File.Open(strPath, System.IO.FileMode.Open);
        }
        catch
          {
            _Reporter.Diagnose("File locked: " + strPath);
            TimeSpan Diff = DateTime.Now - firstTick;
            // Every exception, not only a sharing violation, is treated as a lock and retried
            // every 250 ms until 15 seconds have passed.
            if (Diff.TotalSeconds > 15.0)
            {
              _Reporter.Warning("File still locked after max. waittime: " + strPath);
              return false;
            }
            Thread.Sleep(250);
            continue;
          }
      }
      fileStream.Close();
      fileStream.Dispose();
      return true;
    }
    /// <summary>
    /// Throws if the folder does not exist. File deletion errors are ignored, but a failing
    /// subdirectory delete throws.
    /// </summary>
    public void DeleteFolderContent(string strFolderPath)
    {
      DirectoryInfo di = new DirectoryInfo(strFolderPath);

      if (!di.Exists)
      {
         throw new Exception("Datacontainer not found");
      }

      foreach (FileInfo fileInfo in di.GetFiles())
      {
        try
        {
          fileInfo.Delete();
        }
        catch
        {
        }
      }
      // Subdirectories are removed recursively with all their content.
      foreach (DirectoryInfo dirInfo in di.GetDirectories())
      {
        dirInfo.Delete(true);
      }
    }


    /// <summary>
    /// Creates the element in the parent's document, inserts it after PrevNode and sets its text
    /// only when textContent is not null.
    /// </summary>
    private static XmlNode InsertElementAfter(string tagName, string textContent, XmlNode parent, XmlNode PrevNode)
    {
      XmlNode element = parent.OwnerDocument.CreateElement(tagName);
      parent.InsertAfter(element, PrevNode);
      if (textContent!=null)
      {
        element.InnerText=textContent;
      }
      return element;
    }

    /// <summary>
    /// Appends a new child element and sets its text only when textContent is not null; the callers
    /// above pass "" for an empty PATIENT.
    /// </summary>
    private static XmlNode AddElement(string tagName, string textContent, XmlNode parent)
    {
      XmlNode element = parent.OwnerDocument.CreateElement(tagName);
      parent.AppendChild(element);
      if (textContent!=null)
      {
        element.InnerText=textContent;
      }
      return element;
    }

    /// <summary>
    /// Updates the text of the first child named tagName, or appends a new child if none exists, so
    /// repeated calls never duplicate the element.
    /// </summary>
    private static XmlNode SetElement(string tagName, string textContent, XmlNode parent)
    {
      XmlNode element = parent.SelectSingleNode(tagName);
      if (element==null)
      {
        return AddElement(tagName, textContent, parent);
      }
      element.InnerText=textContent;
      return element;
    }

    /// <summary>
    /// Appends a new attribute to parent and returns it.
    /// </summary>
    private static XmlNode AddAttribute(string attributeName, string textContent, XmlNode parent)
    {
      XmlAttribute attribute = parent.OwnerDocument.CreateAttribute(attributeName);
      attribute.Value = textContent;
      parent.Attributes.Append(attribute);
      return attribute;
    }

    /// <summary>
    /// Both paths are resolved to absolute form first, so ".." segments are collapsed before the
    /// prefix test; an empty base means the current directory.
    /// </summary>
    private static bool IsInsideFolder(string strBaseFolder, string strPath)
    {
      string root = Path.GetFullPath(string.IsNullOrEmpty(strBaseFolder) ? "." : strBaseFolder);
      // The trailing separator keeps sibling folders from matching, e.g. "C:\data2\x.jpg" does not
      // start with "C:\data\".
      if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
      {
        root += Path.DirectorySeparatorChar;
      }
      string full = Path.GetFullPath(strPath);
      // The comparison ignores case, so paths that differ only in letter case count as inside.
      return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds an XPath string literal from arbitrary text so names with quotes neither break nor
    /// change the query: a'b becomes "a'b" in double quotes, and text without ' is put in single
    /// quotes.
    /// </summary>
    private static string XPathLiteral(string value)
    {
      if (value.IndexOf('\'') < 0)
      {
        return "'" + value + "'";
      }
      if (value.IndexOf('"') < 0)
      {
        return "\"" + value + "\"";
      }
      // Text holding both quote kinds is split at each ' and joined with concat. Example: a'b"c
      // becomes concat('a',"'",'b"c').
      return "concat('" + value.Replace("'", "',\"'\",'") + "')";
    }

  }


}
