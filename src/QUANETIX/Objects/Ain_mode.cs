/*
 * Analog input modes of the device, numbered as the device stores them in AnalogInputSignal.
 * Even values are the unipolar (single-coil) modes, odd values the bipolar (two-coil) ones;
 * 0 to 5 are current inputs and 6 to 13 voltage inputs.
 */
namespace PRM9.SDI12
{
    public enum Ain_mode
    {
        AIN_020mAUnipolar = 0,
        AIN_020mABipolar1010mA = 1,
        AIN_420mAUnipolar = 2,
        AIN_420mABipolar128mA = 3,
        AIN_1010mAUnipolar = 4,
        AIN_1010mABipolar010mA = 5,
        AIN_010VUnipolar = 6,
        AIN_010VBipolar55V = 7,
        AIN_10V10VUnipolar = 8,
        AIN_1010VBipolar010V = 9,
        AIN_Ucc210VBipolar = 10,
        AIN_Ucc25VBipolar = 11,
        AIN_05VUnipolar = 12,
        AIN_05VBipolar2525V = 13,
    }
}
