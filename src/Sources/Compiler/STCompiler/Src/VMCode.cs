using System;

namespace CPDev.STComp05
{
    /// <summary>
    /// The used part of the code memory
    /// </summary>
    public class CodeAllocator
    {
        public Int32 GetMinAllocAdress()
        {
            throw new NotImplementedException();
        }

        public Int32 GetMaxAllocAdress()
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// The code memory
    /// </summary>
    public class CodeBlock
    {
        public void MemBlockToBinFile(String File, Int32 Low, Int32 High)
        {
            throw new NotImplementedException();
        }
    }
}
