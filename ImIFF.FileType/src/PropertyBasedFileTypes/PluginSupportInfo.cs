namespace PropertyBasedFileTypes
{
    using System;
    using System.Reflection;
    using PaintDotNet;

    public class PluginSupportInfo : IPluginSupportInfo
    {
        public string DisplayName
        {
            // Reads the product name from the assembly attribute; indexing [0] throws if the
            // assembly carries no AssemblyProductAttribute.
            get { return ((AssemblyProductAttribute)GetType().Assembly.GetCustomAttributes(typeof(AssemblyProductAttribute), false)[0]).Product; }
        }

        public Version Version
        {
            get { return GetType().Assembly.GetName().Version; }
        }

        public string Author
        {
            get { return "Alex Sample"; }
        }

        public string Copyright
        {
            // Same pattern as DisplayName, so a missing AssemblyCopyrightAttribute throws here
            // too.
            get { return ((AssemblyCopyrightAttribute)GetType().Assembly.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false)[0]).Copyright; }
        }

        public Uri WebsiteUri
        {
            get { return new Uri(@"http://plugins.example/viewforum.php?title=Paint.NET Tools"); }
        }
    }
}
