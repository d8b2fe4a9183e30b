// Stand-in for the SharpVectors package, which no package registry serves: its SvgViewbox only. Source names an SVG
// file (a pack URI into an assembly's resources, a file, or a URI relative to the element); the plain shapes it
// holds (path, circle, ellipse, rect, polygon, with their fill and stroke colours) are drawn, scaled to the box.
// Anything else in the file is left out, and a file that can't be read shows nothing.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Xml.Linq;
using Path = System.Windows.Shapes.Path;

[assembly: XmlnsDefinition("http://sharpvectors.codeplex.com/svgc/", "SharpVectors.Converters")]
[assembly: XmlnsPrefix("http://sharpvectors.codeplex.com/svgc/", "svgc")]

namespace SharpVectors.Converters
{
    public class SvgViewbox : Viewbox
    {
        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.Register(nameof(Source), typeof(Uri), typeof(SvgViewbox), new FrameworkPropertyMetadata(null, OnSourceChanged));

        public Uri Source
        {
            get => (Uri)GetValue(SourceProperty);
            set => SetValue(SourceProperty, value);
        }

        private static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var box = (SvgViewbox)d;
            box.Child = null;
            if (e.NewValue is not Uri uri) return;
            try
            {
                box.Child = Draw(uri.IsAbsoluteUri ? uri : new Uri(BaseUriHelper.GetBaseUri(box), uri));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Xml.XmlException)
            {
                Trace.TraceWarning($"SvgViewbox: cannot read {uri}: {ex.Message}");
            }
        }

        private static Canvas Draw(Uri uri)
        {
            XElement svg;
            using (var stream = uri.IsFile ? File.OpenRead(uri.LocalPath) : Application.GetResourceStream(uri)?.Stream)
            {
                if (stream == null) return null;
                svg = XDocument.Load(stream).Root;
            }

            var canvas = new Canvas();
            var viewBox = ((string)svg.Attribute("viewBox"))?.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            canvas.Width = viewBox?.Length == 4 ? Number(viewBox[2]) : Number((string)svg.Attribute("width"), 16);
            canvas.Height = viewBox?.Length == 4 ? Number(viewBox[3]) : Number((string)svg.Attribute("height"), 16);
            if (viewBox?.Length == 4) canvas.RenderTransform = new TranslateTransform(-Number(viewBox[0]), -Number(viewBox[1]));

            foreach (var element in svg.Descendants())
            {
                // Shapes are drawn at their own coordinates: no transform attribute on the element
                // or on any group round it is applied here, unlike SharpVectors, which applies SVG
                // transforms.
                if (element.Ancestors().Any(a => a.Name.LocalName is "defs" or "clipPath" or "mask" or "symbol")) continue;
                double N(string name) => Number((string)element.Attribute(name));
                try
                {
                    Geometry geometry = element.Name.LocalName switch
                    {
                        "path" => Geometry.Parse((string)element.Attribute("d")),
                        "circle" => new EllipseGeometry(new Point(N("cx"), N("cy")), N("r"), N("r")),
                        "ellipse" => new EllipseGeometry(new Point(N("cx"), N("cy")), N("rx"), N("ry")),
                        "rect" => new RectangleGeometry(new Rect(N("x"), N("y"), N("width"), N("height")), N("rx"), N("ry")),
                        "polygon" => Geometry.Parse("M" + (string)element.Attribute("points") + "Z"),
                        _ => null,
                    };
                    if (geometry == null) continue;
                    canvas.Children.Add(new Path
                    {
                        Data = geometry,
                        Fill = Paint(element, "fill", Brushes.Black),
                        Stroke = Paint(element, "stroke", null),
                        StrokeThickness = Number(Inherited(element, "stroke-width"), 1),
                    });
                }
                catch (FormatException ex)
                {
                    Trace.TraceWarning($"SvgViewbox: {uri}: a <{element.Name.LocalName}> left out: {ex.Message}");
                }
            }
            return canvas;
        }

        /// <summary>An attribute, or its property in a style attribute, on the element or the nearest group round it.</summary>
        private static string Inherited(XElement element, string name) =>
            element.AncestorsAndSelf()
                .Select(e => (string)e.Attribute(name)
                    ?? ((string)e.Attribute("style"))?.Split(';').Select(p => p.Split(':'))
                        .Where(p => p.Length == 2 && p[0].Trim() == name).Select(p => p[1].Trim()).FirstOrDefault())
                .FirstOrDefault(v => v != null);

        private static Brush Paint(XElement element, string name, Brush none)
        {
            var value = Inherited(element, name);
            if (value == null) return none;
            if (value == "none") return null;
            // A paint BrushConverter can't read, such as url(#gradient) or currentColor, throws
            // FormatException, so the fill falls back to black and the stroke to none;
            // SharpVectors draws gradients instead.
            try { return (Brush)new BrushConverter().ConvertFromInvariantString(value); }
            catch (FormatException) { return none; }
        }

        private static double Number(string value, double otherwise = 0) =>
            double.TryParse(value?.Replace("px", ""), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : otherwise;
    }
}
