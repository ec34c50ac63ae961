/*
 * Holds the static row definitions for the input-linearisation table. PRM9_A lists nine curve
 * points, each as an input row followed by an output row that share one array index.
 */
using QUANETIX.Objects;

namespace QUANETIX.Controls
{
    public class DeviceTables
    {
        /// <summary>
        /// No instance state: all table data is static.
        /// </summary>
        public DeviceTables() { }

        public static TableParameter[] PRM9_A = new TableParameter[]
        {
            new TableParameter(){ DesciptionResource = "NONLINSETPXA", PropertyName = "AnalogInputSignal_LinearizationInput", Unit = "%", ProperyIndex = 0, MaxIndex = 8, Minimum = -100, Maximum = 100 },
            new TableParameter(){ DesciptionResource = "NONLINSETPYA", PropertyName = "AnalogInputSignal_LinearizationOutput", Unit = "%", ProperyIndex = 0, MaxIndex = 8, Minimum = -100, Maximum = 100 },

            new TableParameter(){ DesciptionResource = "NONLINSETPXB", PropertyName = "AnalogInputSignal_LinearizationInput", Unit = "%", ProperyIndex = 1, MaxIndex = 8, Minimum = -100, Maximum = 100  },
            new TableParameter(){ DesciptionResource = "NONLINSETPYB", PropertyName = "AnalogInputSignal_LinearizationOutput", Unit = "%", ProperyIndex = 1, MaxIndex = 8, Minimum = -100, Maximum = 100  },

            new TableParameter(){ DesciptionResource = "NONLINSETPXC", PropertyName = "AnalogInputSignal_LinearizationInput", Unit = "%", ProperyIndex = 2, MaxIndex = 8, Minimum = -100, Maximum = 100  },
            new TableParameter(){ DesciptionResource = "NONLINSETPYC", PropertyName = "AnalogInputSignal_LinearizationOutput", Unit = "%", ProperyIndex = 2, MaxIndex = 8, Minimum = -100, Maximum = 100  },

            new TableParameter(){ DesciptionResource = "NONLINSETPXD", PropertyName = "AnalogInputSignal_LinearizationInput", Unit = "%", ProperyIndex = 3, MaxIndex = 8, Minimum = -100, Maximum = 100  },
            new TableParameter(){ DesciptionResource = "NONLINSETPYD", PropertyName = "AnalogInputSignal_LinearizationOutput", Unit = "%", ProperyIndex = 3, MaxIndex = 8, Minimum = -100, Maximum = 100  },

            new TableParameter(){ DesciptionResource = "NONLINSETPXE", PropertyName = "AnalogInputSignal_LinearizationInput", Unit = "%", ProperyIndex = 4, MaxIndex = 8, Minimum = -100, Maximum = 100  },
            new TableParameter(){ DesciptionResource = "NONLINSETPYE", PropertyName = "AnalogInputSignal_LinearizationOutput", Unit = "%", ProperyIndex = 4, MaxIndex = 8, Minimum = -100, Maximum = 100  },

            new TableParameter(){ DesciptionResource = "NONLINSETPXF", PropertyName = "AnalogInputSignal_LinearizationInput", Unit = "%", ProperyIndex = 5, MaxIndex = 8, Minimum = -100, Maximum = 100  },
            new TableParameter(){ DesciptionResource = "NONLINSETPYF", PropertyName = "AnalogInputSignal_LinearizationOutput", Unit = "%", ProperyIndex = 5, MaxIndex = 8, Minimum = -100, Maximum = 100  },

            new TableParameter(){ DesciptionResource = "NONLINSETPXG", PropertyName = "AnalogInputSignal_LinearizationInput", Unit = "%", ProperyIndex = 6, MaxIndex = 8, Minimum = -100, Maximum = 100  },
            new TableParameter(){ DesciptionResource = "NONLINSETPYG", PropertyName = "AnalogInputSignal_LinearizationOutput", Unit = "%", ProperyIndex = 6, MaxIndex = 8, Minimum = -100, Maximum = 100  },

            new TableParameter(){ DesciptionResource = "NONLINSETPXH", PropertyName = "AnalogInputSignal_LinearizationInput", Unit = "%", ProperyIndex = 7, MaxIndex = 8, Minimum = -100, Maximum = 100  },
            new TableParameter(){ DesciptionResource = "NONLINSETPYH", PropertyName = "AnalogInputSignal_LinearizationOutput", Unit = "%", ProperyIndex = 7, MaxIndex = 8, Minimum = -100, Maximum = 100  },

            new TableParameter(){ DesciptionResource = "NONLINSETPXI", PropertyName = "AnalogInputSignal_LinearizationInput", Unit = "%", ProperyIndex = 8, MaxIndex = 8, Minimum = -100, Maximum = 100  },
            new TableParameter(){ DesciptionResource = "NONLINSETPYI", PropertyName = "AnalogInputSignal_LinearizationOutput", Unit = "%", ProperyIndex = 8, MaxIndex = 8, Minimum = -100, Maximum = 100  },
        };
    }
}
