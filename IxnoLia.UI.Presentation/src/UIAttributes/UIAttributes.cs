using System;

namespace IxnoLia.UI.Presentation.UIAttributes
{
    /// <summary>The page a wizard goes to once the user has logged in.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class LoginNavigateAttribute : Attribute
    {
        public string UriString { get; set; }
    }

    /// <summary>The help topic of a page or window.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class HelpContextAttribute : Attribute
    {
        public HelpContextAttribute(string helpContextID)
        {
            HelpContextID = helpContextID;
        }

        public string HelpContextID { get; private set; }
    }

    public static class AttributeHelpers
    {
        /// <summary>The help topic the type names (HelpContextAttribute), or null.</summary>
        public static string GetHelpContext(Type type)
        {
            var attribute = (HelpContextAttribute)Attribute.GetCustomAttribute(type, typeof(HelpContextAttribute));
            return attribute == null ? null : attribute.HelpContextID;
        }
    }
}
