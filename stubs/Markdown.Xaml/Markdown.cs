// Stand-in for the Markdown.Xaml package, which no package registry serves: its Markdown class, whose Transform
// turns Markdown text into a WPF FlowDocument; the work is handed on to Markdig.Wpf (and so to Markdig).
using System.Windows.Documents;
using Markdig;
using Markdig.Wpf;

namespace Markdown.Xaml
{
    public class Markdown
    {
        private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder().UseSupportedExtensions().Build();

        /// <summary>The Markdown text as a FlowDocument (headings, emphasis, lists, links, quotes, code, tables).</summary>
        public FlowDocument Transform(string text) => global::Markdig.Wpf.Markdown.ToFlowDocument(text ?? "", Pipeline);
    }
}
