/*
 * Groups DueApiModel and DueSiteDetailModel objects with two DueCctManifestModel lists; every
 * property starts null.
 */
using System.Collections.Generic;

namespace srv.fiscal.io.Siscomex.Due
{
    public class DueDataModel
    {
        public DueApiModel dadosDueApi { get; set; }

        public DueSiteDetailModel dadosDueSite { get; set; }

        public List<DueCctManifestModel> CctManifestoSite { get; set; }

        public List<DueCctManifestModel> CctEntregaSite { get; set; }

    }
}
