/*
 * Reads an assembly with Mono.Cecil, walks the IL of every method body and property accessor, and
 * collects the methods and fields it uses that are declared in other assemblies. Matches that pass
 * the TypeFilter are stored in a static map from assembly name to declaring type to distinct
 * references, and also in a per-method list. GenerateXML later writes the static map in sorted
 * order, so FindReferences must run first. Repeated runs in one process would merge their results.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Zenterex.Tools
{
    class FindRefs
    {
        /// <summary>
        /// Maps assembly display name to declaring type full name to distinct references.
        /// AddToReferences fills it and GenerateXML reads it.
        /// </summary>
        private static Dictionary<string, Dictionary<string, List<Reference>>> references = new Dictionary<string, Dictionary<string, List<Reference>>>();
        /// <summary>
        /// Holds references per calling method. ProcessMethod resets a method's list before
        /// scanning it.
        /// </summary>
        private static Dictionary<MethodDefinition, List<Reference>> referencesByMethod = new Dictionary<MethodDefinition, List<Reference>>();

        public static void FindReferences(string assemblyPath, TypeFilter typeFilter)
        {   
            AssemblyDefinition assembly = AssemblyDefinition.ReadAssembly(assemblyPath);

            foreach (ModuleDefinition module in assembly.Modules)
            {
                Console.WriteLine("Processing module [" + module.Name + "]");
                // GetTypes also yields nested types, so their methods are scanned too.
                foreach (TypeDefinition typeDefinition in module.GetTypes())
                {
                    ProcessType(typeDefinition, typeFilter);
                }
            }
        }

        private static void ProcessType(TypeDefinition typeDefinition, TypeFilter typeFilter)
        {
            Console.WriteLine("Processing type [" + typeDefinition.FullName + "]");
            foreach (MethodDefinition methodDefinition in typeDefinition.Methods)
            {
                ProcessMethod(methodDefinition, typeFilter);
            }
            // Accessors also appear in Methods, so they are scanned a second time. The per-method
            // list is reset and the shared lists skip duplicates, so the results stay the same.
            foreach (PropertyDefinition propertyDefinition in typeDefinition.Properties)
            {
                ProcessMethod(propertyDefinition.GetMethod, typeFilter);
                ProcessMethod(propertyDefinition.SetMethod, typeFilter);
            }
        }

        private static void ProcessMethod(MethodDefinition methodDefinition, TypeFilter typeFilter)
        {
            // A missing getter or setter comes through as null, and abstract or extern methods
            // have no body to scan.
            if( methodDefinition == null || !methodDefinition.HasBody)
                return;

            referencesByMethod[methodDefinition] = new List<Reference>();

            Console.WriteLine("Processing method [" + methodDefinition + "]");
            foreach (Instruction instruction in methodDefinition.Body.Instructions)
            {
                object operand = instruction.Operand;
                // Only method and field operands count; operands that name just a type, such as
                // casts or typeof, are not recorded.
                if (operand is MethodReference || operand is FieldReference)
                {
                    // Definitions belong to the module being read, so only references can point to
                    // another assembly.
                    if (!(operand is MethodDefinition || operand is FieldDefinition))
                    {
                        MemberReference memberReference = (MemberReference)operand;
                        // Only declaring types whose scope is an assembly name, meaning a
                        // referenced assembly, are kept; module scopes are skipped.
                        if (memberReference.DeclaringType.Scope is AssemblyNameReference)
                        {
                            // Cecil's text form is the full signature, e.g. "System.Void
                            // System.Console::WriteLine(System.String)".
                            string refName = operand.ToString();
                            string declaringTypeName = memberReference.DeclaringType.FullName;
                            // The scope's full name is the assembly display name, including
                            // version and public key token when present.
                            string assemblyName = ((AssemblyNameReference)memberReference.DeclaringType.Scope).FullName;

                            if( typeFilter.PassesFilter(memberReference.DeclaringType) )
                                AddToReferences(methodDefinition, assemblyName, declaringTypeName, refName);
                        }
                    }
                }
            }
        }

        private static bool MethodAlreadyProcessed(MethodDefinition methodDefinition)
        {
            return referencesByMethod.ContainsKey(methodDefinition);
        }

        private static void AddToReferences(MethodDefinition methodDefinition, string assemblyName, string declaringTypeName, string refName)
        {
            // A new Reference is built for each hit. Contains compares by value, so each list
            // holds one entry per distinct assembly, type and member, found by a linear search.
            Reference r = new Reference(assemblyName, declaringTypeName, refName);
            Dictionary<string, List<Reference>> typeRefs;
            // Both map levels are created on first use for a new assembly or type.
            if (references.TryGetValue(assemblyName, out typeRefs))
            {
                List<Reference> refs;
                if (typeRefs.TryGetValue(declaringTypeName, out refs))
                {
                    if( !refs.Contains(r) )
                        refs.Add(r);
                }
                else
                {
                    refs = new List<Reference>();
                    refs.Add(r);
                    typeRefs[declaringTypeName] = refs;
                }
            }
            else
            {
                typeRefs = new Dictionary<string, List<Reference>>();
                List<Reference> refs = new List<Reference>();
                refs.Add(r);
                typeRefs[declaringTypeName] = refs;
                references[assemblyName] = typeRefs;
            }

            List<Reference> mref;
            // The same reference is also kept once per calling method.
            if (referencesByMethod.TryGetValue(methodDefinition, out mref))
            {
                if( !mref.Contains(r) )
                    mref.Add(r);
            }
            else
            {
                mref = new List<Reference>();
                mref.Add(r);
                referencesByMethod[methodDefinition] = mref;
            }
        }

        public static void GenerateXML(string fileName)
        {
            // Keys are sorted with the default string comparer, so the output order does not
            // depend on dictionary order.
            string[] assemblyNames = new string[references.Keys.Count];
            references.Keys.CopyTo(assemblyNames, 0);
            Array.Sort(assemblyNames);
            using (XmlTextWriter writer = new XmlTextWriter(fileName, System.Text.Encoding.UTF8))
            {
                writer.Formatting = Formatting.Indented;
                writer.WriteStartDocument();
                writer.WriteStartElement("References");

                foreach (string assemblyName in assemblyNames)
                {
                    writer.WriteStartElement("Assembly");
                    writer.WriteAttributeString("name", assemblyName);

                    Dictionary<string, List<Reference>> typeRefs = references[assemblyName];
                    string[] typeNames = new string[typeRefs.Keys.Count];
                    typeRefs.Keys.CopyTo(typeNames, 0);
                    Array.Sort(typeNames);
                    foreach (string typeName in typeNames)
                    {
                        writer.WriteStartElement("Type");
                        writer.WriteAttributeString("name", typeName);

                        List<Reference> refs = typeRefs[typeName];
                        // Sorts the stored list in place by member text, through
                        // Reference.CompareTo.
                        refs.Sort();
                        foreach (Reference r in refs)
                        {
                            // Each element carries only the member text; assembly and type come
                            // from the enclosing elements, giving
                            // References/Assembly/Type/Reference.
                            writer.WriteStartElement("Reference");
                            writer.WriteAttributeString("name", r.ReferenceName);
                            writer.WriteEndElement();
                        }
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                }
            }
        }
    }
}
