/*
 * Sixteen contiguous values from 0 to 15 that cover documents and events for each fiscal document
 * kind, with NotDefined last.
 */
namespace srv.fiscal.io
{
    public enum enContType
    {
        NFeDocTom = 0,
        NFeDocTer = 1,
        NFeEvt = 2,
        NFeDist = 3,
        NFCeDoc = 4,
        NFCeEvt = 5,
        CTeDocTom = 6,
        CTeDocTer = 7,
        CTeEvt = 8,
        MDFeDoc = 9,
        MDFeEvt = 10,
        CFeSatDoc = 11,
        CFeSatEvt = 12,
        NFSeDoc = 13,
        NFSeEvt = 14,
        NotDefined = 15
    }
}
