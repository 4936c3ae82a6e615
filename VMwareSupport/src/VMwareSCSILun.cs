/*
 * Wraps a Vim25Api ScsiLun and an XCLI TorrilioVolume as one read-only object, whose UUID is taken
 * from the LUN.
 */
using Vim25Api;
using Com.IBM.TORRILIO.Leia.Client.XCLI;

namespace VMwareSupport
{
    /// <summary>
    /// Pairs a ScsiLun with its TorrilioVolume; both are fixed at construction.
    /// </summary>
    public class VMwareSCSILun
    {
        private ScsiLun scsiLun;
        private TorrilioVolume volume;

        public ScsiLun SCSILun
        {
            get
            {
                return scsiLun;
            }
        }

        public TorrilioVolume TORRILIOVolume
        {
            get
            {
                return volume;
            }
        }

        public string UUID
        {
            get
            {
                // Read from the wrapped LUN on every call; nothing is cached here.
                return scsiLun.uuid;
            }
        }

        public VMwareSCSILun(ScsiLun scsiLun, TorrilioVolume volume)
        {
            // Neither argument is checked, so a null LUN surfaces only when UUID is read.
            this.scsiLun = scsiLun;
            this.volume = volume;
        }
    }
}
