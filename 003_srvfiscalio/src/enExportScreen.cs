/*
 * Six export screen choices, numbered 0 to 5.
 */
namespace srv.fiscal.io
{
    public enum enExportScreen
    {
        EdiNotFis = 0,
        EdiConemb = 1,
        ChannelFolder = 2,
        ChannelFtp = 3,
        ChannelCloudDrive = 4,
        DefaultData = 5
    }
}
