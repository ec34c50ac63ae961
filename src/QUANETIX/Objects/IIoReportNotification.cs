/*
 * Declares how a caller subscribes a callback to periodic I/O reports, changes the report period,
 * and sets generator and configuration values.
 */
using PRM9_mobile.Objects;

namespace QUANETIX.Objects
{
    public interface IIoReportNotification
    {
        public delegate void IoNotifyDelegate(CmdIoReportResp io);
        void IoStartNotify(IoNotifyDelegate ioNotify, int period = 100);
        void IoSetNotifyPeriod(int period);
        void IoStopNotify(IoNotifyDelegate ioNotify);
        void SetGenerator(GeneratorParams genParam);
        GeneratorParams GetGenerator();
        void SetConfig(PRM9Config config);
    }
}
