/*
 * Decides which declaring types are reported, using name patterns from the command line. A type
 * passes if it matches the include list, or else if it does not match the exclude list. Include
 * entries therefore only override excludes, and with both lists empty every type passes.
 */
using System;
using System.Collections.Generic;
using Mono.Cecil;

namespace Zenterex.Tools
{
    class TypeFilter
    {
        private List<string> includeList;
        private List<string> excludeList;

        public TypeFilter(List<string> includeList, List<string> excludeList)
        {
            this.includeList = includeList;
            this.excludeList = excludeList;
        }

        public bool PassesFilter(TypeReference typeRef)
        {
            if (IsIncluded(typeRef))
                return true;

            return !IsExcluded(typeRef);
        }

        private bool IsIncluded(TypeReference typeRef)
        {
            return IsMatch(typeRef, includeList);
        }

        private bool IsExcluded(TypeReference typeRef)
        {
            return IsMatch(typeRef, excludeList);
        }

        private bool IsMatch(TypeReference typeRef, List<string> list)
        {
            string fullName = typeRef.FullName;
            foreach (string s in list)
            {
                // A pattern ending in ".*" keeps its dot, so "System.*" matches System.Xml.XmlNode
                // but not SystemTools.Foo.
                if (s.EndsWith(".*"))
                {
                    string matchString = s.Substring(0, s.Length - 1);
                    if (!fullName.StartsWith(matchString))
                        continue;
                    return true;
                }
                // Any other trailing star is a plain prefix: "Sys*" matches both System.String and
                // SystemTools.Foo, and a lone "*" matches every type.
                if (s.EndsWith("*"))
                {
                    string matchString = s.Substring(0, s.Length - 1);
                    if (String.IsNullOrEmpty(matchString))
                        return true;
                    if (!fullName.StartsWith(matchString))
                        continue;
                    return true;
                }
                // Without a star, the pattern must equal the full name exactly.
                if (s == fullName)
                    return true;
            }
            return false;
        }

        private string ParseNamespace(string typeFullName)
        {
            int index = typeFullName.LastIndexOf('.');
            if (index == -1)
                return "";

            return typeFullName.Substring(0, index + 1);
        }
    }
}
