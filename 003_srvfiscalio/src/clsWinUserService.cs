/*
 * Copies a configuration's device, install, contact and user fields into named stored values, and
 * reads them back. Each read prefers the configuration value and falls back to the stored one. The
 * public methods wrap the private workers in the same way: when clsFunction.IsAdmin is set, an
 * exception is rethrown. Otherwise the exception is swallowed and the method's default result is
 * returned. funcSetAsync loads the configuration itself, while funcSet and funcGet take one from
 * the caller.
 */
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsWinUserService
    {
        /// <summary>
        /// Loading the configuration happens inside the try. A failure there is handled like a
        /// failure while storing, which means false for non-admin callers.
        /// </summary>
        public async Task<bool> funcSetAsync()
        {
            bool varclsReturn = false;
            try
            {
                data.fiscal.io.clsDataConfig varclsDataConfig = new data.fiscal.io.clsDataConfig();
                data.fiscal.io.Configuration varclsConfig = await varclsDataConfig.funcGetItemByKeyAsync("", true);
                // Processa
                varclsReturn = funcSetInternal(varclsConfig);
            }
            catch
            {
                // Aborta se Admin
                if (clsFunction.IsAdmin)
                {
                    // A bare throw rethrows the original exception and keeps its stack trace.
                    throw;
                }
            }

            return varclsReturn;
        }
        public bool funcSet(data.fiscal.io.Configuration pclsConfig)
        {
            bool varclsReturn = false;
            try
            {
                // Processa
                varclsReturn = funcSetInternal(pclsConfig);
            }
            catch
            {
                // Aborta se Admin
                if (clsFunction.IsAdmin)
                {
                    throw;
                }
            }

            return varclsReturn;
        }

        public WinUserModel funcGet(data.fiscal.io.Configuration pclsConfig)
        {
            // On a swallowed exception, callers get this empty model with every property null, not
            // a partial one.
            WinUserModel varclsReturn = new WinUserModel();

            try
            {
                // Processa
                varclsReturn = funcGetInternal(pclsConfig);
            }
            catch
            {
                // Aborta se Admin
                if (clsFunction.IsAdmin)
                {
                    throw;
                }
            }

            return varclsReturn;
        }


        /// <summary>
        /// Only non-empty fields are written. An empty configuration value leaves the value stored
        /// earlier under that name in place. This always returns true, so false from the public
        /// wrappers means an exception occurred.
        /// </summary>
        private bool funcSetInternal(data.fiscal.io.Configuration pclsConfig)
        {
            if (!clsFunction.IsEmpty(pclsConfig.DeviceId))
            {
                clsFunction.funcSetRegisterValue("DevId", pclsConfig.DeviceId, false);
            }
            if (!clsFunction.IsEmpty(pclsConfig.InstallId))
            {
                clsFunction.funcSetRegisterValue("InsId", pclsConfig.InstallId, false);
            }
            if (!clsFunction.IsEmpty(pclsConfig.ContactId))
            {
                clsFunction.funcSetRegisterValue("CntId", pclsConfig.ContactId, false);
            }
            if (!clsFunction.IsEmpty(pclsConfig.UserName))
            {
                clsFunction.funcSetRegisterValue("UserName", pclsConfig.UserName, false);
            }
            if (!clsFunction.IsEmpty(pclsConfig.UserEmail))
            {
                clsFunction.funcSetRegisterValue("UserEmail", pclsConfig.UserEmail, false);
            }
            if (!clsFunction.IsEmpty(pclsConfig.UserPhone))
            {
                clsFunction.funcSetRegisterValue("UserPhone", pclsConfig.UserPhone, false);
            }
            return true;
        }
        /// <summary>
        /// Each field falls back on its own. For example, with DeviceId set and UserEmail empty,
        /// DevId comes from the configuration and UserEmail comes from the stored "UserEmail"
        /// value.
        /// </summary>
        private WinUserModel funcGetInternal(data.fiscal.io.Configuration pclsConfig)
        {
            WinUserModel varclsReturn = new WinUserModel();

            if (!clsFunction.IsEmpty(pclsConfig.DeviceId))
            {
                varclsReturn.DevId = pclsConfig.DeviceId;
            }
            else
            {
                varclsReturn.DevId = clsFunction.funcGetRegisterValue("DevId", false, true);
            }
            if (!clsFunction.IsEmpty(pclsConfig.InstallId))
            {
                varclsReturn.InsId = pclsConfig.InstallId;
            }
            else
            {
                varclsReturn.InsId = clsFunction.funcGetRegisterValue("InsId", false, true);
            }
            if (!clsFunction.IsEmpty(pclsConfig.ContactId))
            {
                varclsReturn.CntId = pclsConfig.ContactId;
            }
            else
            {
                varclsReturn.CntId = clsFunction.funcGetRegisterValue("CntId", false, true);
            }
            if (!clsFunction.IsEmpty(pclsConfig.UserName))
            {
                varclsReturn.UserName = pclsConfig.UserName;
            }
            else
            {
                varclsReturn.UserName = clsFunction.funcGetRegisterValue("UserName", false, true);
            }
            if (!clsFunction.IsEmpty(pclsConfig.UserEmail))
            {
                varclsReturn.UserEmail = pclsConfig.UserEmail;
            }
            else
            {
                varclsReturn.UserEmail = clsFunction.funcGetRegisterValue("UserEmail", false, true);
            }
            if (!clsFunction.IsEmpty(pclsConfig.UserPhone))
            {
                varclsReturn.UserPhone = pclsConfig.UserPhone;
            }
            else
            {
                varclsReturn.UserPhone = clsFunction.funcGetRegisterValue("UserPhone", false, true);
            }
            return varclsReturn;
        }

        /// <summary>
        /// The property names match the keys that funcSetInternal writes and funcGetInternal reads.
        /// </summary>
        public class WinUserModel
        {
            public string DevId { get; set; }
            public string InsId { get; set; }
            public string CntId { get; set; }
            public string UserName { get; set; }
            public string UserEmail { get; set; }
            public string UserPhone { get; set; }
        }
    }
}
