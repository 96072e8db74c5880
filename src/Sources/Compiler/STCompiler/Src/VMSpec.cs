using System;
using System.Collections.Generic;
using System.Xml;

namespace CPDev.STComp05
{
    /// <summary>A type of the virtual machine; Kind is BOOL, INT, UINT, BIT, REAL or TIME</summary>
    public class VMType
    {
        public String Nazwa;
        public Byte Id;
        public Int32 Size;
        public String Kind;
    }

    /// <summary>A function of the virtual machine: its opcode is Group followed by the id of the operand type</summary>
    public class VMFunction
    {
        public String Nazwa;
        public Byte Group;
        public String[] Kinds;
        public Int32 Args;
        public String Result;     // name of the result type, empty when it is the operand type
    }

    /// <summary>The target virtual machine, read from the LCF file</summary>
    public class VMSpecification
    {
        public Dictionary<String, VMType> Types = new Dictionary<String, VMType>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<String, VMFunction> Functions = new Dictionary<String, VMFunction>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<String, Byte[]> SysCodes = new Dictionary<String, Byte[]>(StringComparer.OrdinalIgnoreCase);

        // Reads the LCF file; null after an error, which is added to Errors
        public static VMSpecification Load(String File, LocationList Errors)
        {
            VMSpecification Spec = new VMSpecification();
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(File);
                foreach (XmlElement it in doc.SelectNodes("/VMSPEC/TYPE"))
                    Spec.Types[it.GetAttribute("name")] = new VMType { Nazwa = it.GetAttribute("name"),
                        Id = Convert.ToByte(it.GetAttribute("id"), 16), Size = Int32.Parse(it.GetAttribute("size")), Kind = it.GetAttribute("kind") };
                foreach (XmlElement it in doc.SelectNodes("/VMSPEC/SYS"))
                    Spec.SysCodes[it.GetAttribute("name")] = Convert.FromHexString(it.GetAttribute("code"));
                foreach (XmlElement it in doc.SelectNodes("/VMSPEC/FUN"))
                {
                    Spec.Functions[it.GetAttribute("name")] = new VMFunction { Nazwa = it.GetAttribute("name"),
                        Group = Convert.ToByte(it.GetAttribute("group"), 16), Kinds = it.GetAttribute("kinds").Split(' '),
                        Args = it.HasAttribute("args") ? Int32.Parse(it.GetAttribute("args")) : 2,
                        Result = it.GetAttribute("result") };
                }
            }
            catch (Exception ex)
            {
                Errors.AddError(File, 0, 0, 0, "Invalid LCF file: " + ex.Message);
                return null;
            }
            return Spec;
        }
    }
}
