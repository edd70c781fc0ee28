/*
 * Tracks one 16-bit device register in three views: Remote is the last value from the device,
 * Reference is the device value last copied into Local, and Local is the value callers read and
 * write. Writes report whether the value changed, and zero and int.MinValue are both stored as
 * 0x8000. AsInteger returns null until a device value has arrived, then sign-extends other values
 * to int.
 */
namespace Lorrator.MODTCP.MODTCPProcessor.Control
{
    internal class Register
    {
        public bool Used { get; set; }
        public bool Valid { get; set; }
        public ushort Remote { get; set; }
        public ushort Reference { get; set; }
        public ushort Local { get; private set; }
        ushort LocalCopy;

        public void Bind(int value)
        {
            // int.MinValue is stored as 0x8000; any other value keeps its low 16 bits, so -1 is
            // written as 0xFFFF.
            if (value == int.MinValue)
            {
                WriteRegister(0x8000);
                return;
            }

            WriteRegister((ushort)value);
        }

        public bool Bind(ushort value)
        {
            bool changed;

            // Zero is stored as 0x8000, which AsInteger later reads back as int.MinValue.
            if (value == 0)
            {
                changed = WriteRegister(0x8000);
            }
            else
            {
                changed = WriteRegister(value);
            }

            return changed;
        }

        public int? AsInteger()
        {
            int? result;
            var value = this.ReadRegister();

            if (value != null)
            {
                var temp = (int?)value;

                if (temp == 0x8000)
                    result = int.MinValue;
                else
                {
                    // Sign-extends from bit 15, so 0xFFFF gives -1 and 0x7FFF stays 32767.
                    result = (int)value;
                    temp = (int)result & 0x8000;

                    if (temp != 0)
                        result = (int)result | unchecked((int)0xFFFF0000);
                }
            }
            else
                result = null;
           
            return result;
        }

        public ushort? ReadRegister()
        {
            Used = true;

            if (Valid)
            {
                LocalCopy = Local;
                return LocalCopy;
            }
            else
                return null;
        }

        public bool WriteRegister(ushort val)
        {
            bool changed = false;
            Used = true;

            // A change is judged against LocalCopy, which reads and writes refresh but
            // UpdateFromDevice does not.
            if (LocalCopy != val)
            {
                Local = LocalCopy = val;
                changed = true;
            }

            return changed;
        }

        public void UpdateFromDevice(ushort val)
        {
            Remote = val;

            // Local is overwritten only when the device value differs from the last one copied, so
            // a local write survives repeated identical device reports.
            if (Reference != Remote)
            {
                Local = Reference = Remote;
            }

            Valid = true;
        }
    }
}
