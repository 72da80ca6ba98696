/*
 * Declares XmlSerializer mappings for an HHSOS document holding a USERS list, where each USER
 * carries name, contact and status fields plus nested STATE_IDS. Elements map by exact,
 * case-sensitive names, and uuid, version and type come from attributes on the USER element.
 * XmlRoot names apply only when a class is the root being deserialized; when nested, the enclosing
 * XmlElement name is used.
 */
using System.Xml.Serialization;

[XmlRoot(ElementName = "STATE_ID")]
public class STATE_ID
{
    [XmlElement(ElementName = "STATE")]
    public string STATE { get; set; }

    [XmlElement(ElementName = "ID")]
    public string ID { get; set; }

    /// <summary>
    /// ORDER is an int, so empty or non-numeric text fails deserialization.
    /// </summary>
    [XmlElement(ElementName = "ORDER")]
    public int ORDER { get; set; }
}

[XmlRoot(ElementName = "STATE_IDS")]
public class STATE_IDS
{
    /// <summary>
    /// XmlElement on a list means STATE_ID elements repeat directly inside STATE_IDS with no extra
    /// wrapper. Each element becomes one item, in document order.
    /// </summary>
    [XmlElement(ElementName = "STATE_ID")]
    public System.Collections.Generic.List<STATE_ID> STATE_ID { get; set; }
}

[XmlRoot(ElementName = "USER")]
public class USER
{
    [XmlElement(ElementName = "STATE_IDS")]
    public STATE_IDS STATE_IDS { get; set; }

    /// <summary>
    /// AGENCY_CODE likewise repeats directly under USER, with each element holding one integer.
    /// </summary>
    [XmlElement(ElementName = "AGENCY_CODE")]
    public System.Collections.Generic.List<int> AGENCY_CODE { get; set; }

    [XmlElement(ElementName = "FIRST_NAME")]
    public string FIRST_NAME { get; set; }

    [XmlElement(ElementName = "LAST_NAME")]
    public string LAST_NAME { get; set; }

    [XmlElement(ElementName = "EMAIL")]
    public object EMAIL { get; set; }

    [XmlElement(ElementName = "TYPE")]
    public string TYPE { get; set; }

    [XmlElement(ElementName = "ADDRESS")]
    public object ADDRESS { get; set; }

    [XmlElement(ElementName = "ADDRESS2")]
    public object ADDRESS2 { get; set; }

    [XmlElement(ElementName = "CITY")]
    public object CITY { get; set; }

    [XmlElement(ElementName = "STATE")]
    public object STATE { get; set; }

    [XmlElement(ElementName = "ZIP_CODE")]
    public object ZIP_CODE { get; set; }

    [XmlElement(ElementName = "ZIP_CODE2")]
    public object ZIP_CODE2 { get; set; }

    [XmlElement(ElementName = "PHONE_NUM")]
    public object PHONE_NUM { get; set; }

    [XmlElement(ElementName = "CELL_PHONE")]
    public object CELL_PHONE { get; set; }

    [XmlElement(ElementName = "FAX_NUM")]
    public object FAX_NUM { get; set; }

    [XmlElement(ElementName = "TITLE")]
    public object TITLE { get; set; }

    /// <summary>
    /// bool and int fields must hold valid XML values such as true, 1 or 42. Empty or non-numeric
    /// text makes deserialization fail, while a missing element leaves false or 0.
    /// </summary>
    [XmlElement(ElementName = "IS_ON_CALL")]
    public bool IS_ON_CALL { get; set; }

    [XmlElement(ElementName = "CAREGIVER_CODE")]
    public int CAREGIVER_CODE { get; set; }

    [XmlElement(ElementName = "PAY_TYPE")]
    public object PAY_TYPE { get; set; }

    [XmlElement(ElementName = "CLASSIFICATION")]
    public string CLASSIFICATION { get; set; }

    [XmlElement(ElementName = "USER_CODE")]
    public object USER_CODE { get; set; }

    [XmlElement(ElementName = "STATUS")]
    public string STATUS { get; set; }

    [XmlElement(ElementName = "HHSOS_ID")]
    public int HHSOS_ID { get; set; }

    [XmlAttribute(AttributeName = "version")]
    public string version { get; set; }

    [XmlAttribute(AttributeName = "uuid")]
    public string uuid { get; set; }

    [XmlAttribute(AttributeName = "type")]
    public string type { get; set; }

    /// <summary>
    /// Captures any text written directly inside USER, between its child elements.
    /// </summary>
    [XmlText]
    public string text { get; set; }
}

[XmlRoot(ElementName = "USERS")]
public class USERS
{
    [XmlElement(ElementName = "USER")]
    public System.Collections.Generic.List<USER> USER { get; set; }
}

[XmlRoot(ElementName = "HHSOS")]
public class HHSOS
{
    [XmlElement(ElementName = "USERS")]
    public USERS USERS { get; set; }
}
