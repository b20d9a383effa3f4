// Stand-in for FastReport's report objects (namespace FastReport): the objects an FRX template holds
// (TextObject, PictureObject, LineObject, BarcodeObject), with the attributes the prepared pages use.
using System.Drawing;
using System.Xml.Linq;

namespace FastReport
{
    /// <summary>Base of every report object: name and the FRX element it was read from.</summary>
    public class Base
    {
        public string Name { get; set; }

        internal XElement Element { get; set; }

        internal Report OwnerReport { get; set; }

        /// <summary>The report this object belongs to (the report itself for a Report).</summary>
        public Report Report { get { return (this as Report) ?? OwnerReport; } }

        internal static Base FromFrx(XElement pElement)
        {
            Base varObject;
            switch (pElement.Name.LocalName)
            {
                case "TextObject": varObject = new TextObject { Text = (string)pElement.Attribute("Text") ?? string.Empty }; break;
                case "PictureObject": varObject = new PictureObject(); break;
                case "LineObject": varObject = new LineObject(); break;
                case "BarcodeObject": varObject = new BarcodeObject { Text = (string)pElement.Attribute("Text") ?? string.Empty }; break;
                default: return null;
            }
            var varComponent = (ReportComponentBase)varObject;
            varComponent.Name = (string)pElement.Attribute("Name");
            varComponent.Left = Report.Attr(pElement, "Left");
            varComponent.Top = Report.Attr(pElement, "Top");
            varComponent.Width = Report.Attr(pElement, "Width");
            varComponent.Height = Report.Attr(pElement, "Height");
            varComponent.Element = pElement;
            return varComponent;
        }
    }

    /// <summary>An object with a position and size (FRX units: pixels at 96 dpi).</summary>
    public class ReportComponentBase : Base
    {
        public float Left { get; set; }
        public float Top { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
    }

    public class TextObject : ReportComponentBase
    {
        public string Text { get; set; }
    }

    public class PictureObject : ReportComponentBase
    {
        public Image Image { get; set; }
    }

    public class LineObject : ReportComponentBase
    {
    }

    public class BarcodeObject : ReportComponentBase
    {
        public string Text { get; set; }
    }
}
