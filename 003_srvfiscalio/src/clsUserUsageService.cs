/*
 * Keeps per-day usage records for the configured profile, sums them into daily totals and deletes
 * old ones. funcRegisterAsync inserts a record on the first call, then updates that record's end
 * time at most every ten minutes unless told to finish. The record's pointer and the time of the
 * last write are kept in static fields, so every instance of this class shares one running record.
 * funcGetMarketListAsync groups the stored records by day into minutes and record counts.
 * funcRecycleAsync removes records by a day seven days back. All three stop early when the
 * configuration has no ID.
 */
using data.fiscal.io;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsUserUsageService
    {
        private data.fiscal.io.clsDataUserUsage _clsDataUsage = new data.fiscal.io.clsDataUserUsage();
        private data.fiscal.io.clsDataConfig _clsDataConfig = new data.fiscal.io.clsDataConfig();

        // Campos static para persistir a última execução (Usuário + Data da última atualização)
        static string _UserPointer = "";
        /// <summary>
        /// The pointer starts empty, so the first call always inserts a record. Because of that,
        /// this starting value never skips a write.
        /// </summary>
        static DateTime _LastDtUpdate = DateTime.Now;

        public async Task<clsReturn> funcRegisterAsync(bool pFinish)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            Configuration varclsConfig = await _clsDataConfig.funcGetItemByKeyAsync("", true);
            if (varclsConfig.ID == null)
            {
                return varclsReturnFunc;
            }
            bool varIsNewRecord = true;
            string varDateDay = DateTime.Now.ToString("yyyy-MM-dd");

            // Repassa o usuário atual
            UserUsage varclsUsage = new UserUsage();
            if (!clsFunction.IsEmpty(_UserPointer))
            {
                // The lookup uses the current day as well as the pointer. If the day has changed
                // since the last write, no record is found, and a new one is inserted for the new
                // day.
                varclsUsage = await _clsDataUsage.funcGetItemByKeyAsync(varclsConfig.ID, varDateDay, _UserPointer);
                if (varclsUsage != null)
                {
                    varIsNewRecord = false;
                }
            }
            if (varclsUsage == null)
            {
                varclsUsage = new UserUsage();
            }

            // Atualiza o registro com o último datetime
            double varDiffMinutes = DateTime.Now.Subtract(_LastDtUpdate).TotalMinutes;
            // Only updates to an existing record are throttled. For example, with the last write
            // at 10:00, a call at 10:05 returns without writing, while a call at 10:12 or any
            // finishing call writes.
            if (!pFinish && (!varIsNewRecord) && varDiffMinutes < 10)
            {
                return varclsReturnFunc;
            }

            // This is local time with its UTC offset appended. Start and end use the same format,
            // so funcGetMarketListAsync can parse both.
            string varDateTimeUTC = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");

            varclsUsage.Profile = varclsConfig.ID;
            varclsUsage.uuDateDay = varDateDay;

            if (varIsNewRecord)
            {
                varclsUsage.uuDtStart = varDateTimeUTC;
                varclsUsage.uuDtEndOf = varDateTimeUTC;
                varclsUsage = await _clsDataUsage.funcInsertAsync(varclsUsage);
            }
            else
            {
                varclsUsage.uuPointer = _UserPointer;
                varclsUsage.uuDtEndOf = varDateTimeUTC;
                varclsUsage = await _clsDataUsage.funcUpdateAsync(varclsUsage);
            }

            // The pointer is taken from the record returned by the insert or update. The next call
            // looks up that record.
            _UserPointer = varclsUsage.uuPointer;
            if (pFinish)
            {
                // Finishing clears the pointer, so the next call inserts a fresh record instead of
                // extending this one.
                _UserPointer = string.Empty;
            }

            _LastDtUpdate = DateTime.Now;

            return varclsReturnFunc;
        }

        public async Task<List<MarketUserUsage>> funcGetMarketListAsync()
        {
            List<MarketUserUsage> varMarketList = new List<MarketUserUsage>();

            Configuration varclsConfig = await _clsDataConfig.funcGetItemByKeyAsync("", true);
            if (varclsConfig.ID == null)
            {
                return varMarketList;
            }

            // Repassa os registros de uso e processa
            List<UserUsage> varlstUserUsage = await _clsDataUsage.funcGetListbyProfileAsync(varclsConfig.ID);
            // Data Atual
            string varDateDayActual = DateTime.Now.ToString("yyyy-MM-dd");
            // Data e Formato em UTC
            string varDateTimeActualUTC = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");

            foreach (UserUsage varclsUsage in varlstUserUsage)
            {
                // A record with no end time counts only on the current day, where "now" is used as
                // its end. Records from earlier days with no end are skipped.
                if (clsFunction.IsEmpty(varclsUsage.uuDtEndOf))
                {
                    if (!clsFunction.IsEqual(varclsUsage.uuDateDay, varDateDayActual))
                    {
                        continue;
                    }
                    varclsUsage.uuDtEndOf = varDateTimeActualUTC;
                }

                DateTime varDateTimeStart = clsFunction.funcGetDateTime(varclsUsage.uuDtStart);
                DateTime varDateTimeEnd = clsFunction.funcGetDateTime(varclsUsage.uuDtEndOf);
                double varUsageMinutes = varDateTimeEnd.Subtract(varDateTimeStart).TotalMinutes;

                // Records are merged by day. For example, two records on the same day lasting 30
                // and 45 minutes give mktminutes 75 and mktscopens 2.
                MarketUserUsage varclsMarket = varMarketList.FirstOrDefault(r => clsFunction.IsEqual(r.mktdateday, varclsUsage.uuDateDay));
                if (varclsMarket == null)
                {
                    varclsMarket = new MarketUserUsage();
                    varclsMarket.mktdateday = varclsUsage.uuDateDay;
                    varclsMarket.mktminutes = varUsageMinutes;
                    varclsMarket.mktscopens = 1;
                    varMarketList.Add(varclsMarket);
                }
                else
                {
                    varclsMarket.mktminutes += varUsageMinutes;
                    varclsMarket.mktscopens += 1;
                }
            }
            return varMarketList;
        }

        public async Task<bool> funcRecycleAsync()
        {
            Configuration varclsConfig = await _clsDataConfig.funcGetItemByKeyAsync("", true);
            if (varclsConfig.ID == null)
            {
                return false;
            }
            // Remove os registros há mais de 7 dias
            string varDateDayFilter = DateTime.Now.AddDays(-7).ToString("yyyy-MM-dd");
            await _clsDataUsage.funcDeleteByProfileDateAsync(varclsConfig.ID, varDateDayFilter);

            return true;
        }
    }
}
