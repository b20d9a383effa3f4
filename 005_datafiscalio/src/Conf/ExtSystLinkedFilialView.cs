using System;

namespace data.fiscal.io
{
    /// <summary>
    /// A branch linked to an external system, as clsDataExtSystFilial.funcGetItemByKeyAsync returns it.
    /// </summary>
    public class ExtSystLinkedFilialView : ExtSystFilial
    {
    }
}
