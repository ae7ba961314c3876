using System;

namespace JALSATIX
{
    /// <summary>
    /// The type of Database.GSM_PARAMS. The modem settings themselves are kept in Options.xml
    /// through Save_Modem_Options and Load_Modem_Options.
    /// </summary>
    class GSM_Modem_Options
    {
    }
}
