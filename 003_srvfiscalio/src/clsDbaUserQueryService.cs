/*
 * Works out the date window and page size for DBA user queries from stored parameters. funcGetList
 * supplies the period codes with their Portuguese labels. funcGetAsync reads the page-size flag
 * and value, resolves a period code to a begin date, and clamps that date against a stored
 * BeginDate floor. The result is a strScope whose dates are dd/MM/yyyy strings. Every parameter
 * read goes through the shared _clsDataParam instance.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;

using System.Security.Cryptography.X509Certificates;

using util.fiscal.io;
using data.fiscal.io;

namespace srv.fiscal.io
{
   public class clsDbaUserQueryService
   {
      /// <summary>
      /// Shared parameter reader behind every lookup in funcGetAsync; created once per service
      /// instance.
      /// </summary>
      private clsDataParameter _clsDataParam = new clsDataParameter();
      /// <summary>
      /// Builds a new list on each call. The Value codes are the strings funcGetAsync compares
      /// against, so adding or renaming a code here needs a matching branch there.
      /// </summary>
      public List<clsObjectType> funcGetList()
      {
         List<clsObjectType> varList = new List<clsObjectType>
         {
            new clsObjectType()
            {
               Value = "ACTUAL-DAY",
               Name = "Dia atual"
            },
            new clsObjectType()
            {
               Value = "ACTUAL-WEEK",
               Name = "Semana atual"
            },
            new clsObjectType()
            {
               Value = "ACTUAL-MONTH",
               Name = "Mês atual"
            },
            new clsObjectType()
            {
               Value = "LAST-03-DAYS",
               Name = "Últimos 3 dias"
            },
            new clsObjectType()
            {
               Value = "LAST-05-DAYS",
               Name = "Últimos 5 dias"
            },
            new clsObjectType()
            {
               Value = "LAST-07-DAYS",
               Name = "Últimos 7 dias"
            },
            new clsObjectType()
            {
               Value = "LAST-09-DAYS",
               Name = "Últimos 10 dias"
            },
            new clsObjectType()
            {
               Value = "LAST-15-DAYS",
               Name = "Últimos 15 dias"
            },
            new clsObjectType()
            {
               Value = "LAST-30-DAYS",
               Name = "Últimos 30 dias"
            },
            new clsObjectType()
            {
               Value = "LAST-45-DAYS",
               Name = "Últimos 45 dias"
            },
            new clsObjectType()
            {
               Value = "LAST-60-DAYS",
               Name = "Últimos 60 dias"
            },
            new clsObjectType()
            {
               Value = "LAST-90-DAYS",
               Name = "Últimos 90 dias"
            }
         };
         return varList;
      }
      /// <summary>
      /// Result of funcGetAsync. BeginDate and EndDate are text in dd/MM/yyyy form, not DateTime
      /// values.
      /// </summary>
      public struct strScope
      {
         public string BeginDate { get; set; }
         public string EndDate { get; set; }
         public bool HasPageSize { get; set; }
         public long PageSize { get; set; }
      }
      public async Task<strScope> funcGetAsync()
      {
         strScope varStrScope = new strScope();

         // The DbaQueryLimit parameter, converted to bool, decides whether a page size applies at
         // all.
         var varResult = await this._clsDataParam.funcGetAsync("DbaQueryLimit", true, true, false);
         varStrScope.HasPageSize = clsFunction.funcConvStrToBool(varResult);

         var varDbaQueryPageSize = await this._clsDataParam.funcGetAsync("PageSize", true, false, false);
         varStrScope.PageSize = clsFunction.funcConvStrToLong(varDbaQueryPageSize);
         // A stored page size of zero or less falls back to 1000, so callers never receive a
         // non-positive size.
         if(varStrScope.PageSize <= 0 )
         {
            varStrScope.PageSize = 1000;
         }   
         // The window always ends today, whatever period code is chosen.
         string varEndDate = DateTime.Now.ToString("dd/MM/yyyy");      
         varStrScope.EndDate = varEndDate;
         
         string varDbaQueryDtInt = await this._clsDataParam.funcGetAsync("DbaQueryDtInt", true, true, false);
         // With no stored period code, the default depends on the database kind: a cloud database
         // gets LAST-07-DAYS and any other gets LAST-90-DAYS.
         if(clsFunction.IsEmpty(varDbaQueryDtInt) == true)
         {
            var varClsDbaFactory = new clsDbaFactory();
            var varDbCloud = varClsDbaFactory.IsDbCloud();
            if(varDbCloud == true)
            {
               varDbaQueryDtInt = "LAST-07-DAYS";              
            }
            else
            {
               varDbaQueryDtInt = "LAST-90-DAYS";
            }
            await this._clsDataParam.funcGetAsync("DbaQueryDtInt", true, true, false);
         }

         int varCurrentDay = DateTime.Now.Day;
         int varCurrentMonth = DateTime.Now.Month;
         int varCurrentYear = DateTime.Now.Year;     
         DayOfWeek varCurrentDayOfWeek = DateTime.Now.DayOfWeek;

         // Starting at now means a code that matches no branch behaves like ACTUAL-DAY.
         DateTime varBeginDateTime = DateTime.Now;
         if (clsFunction.IsEqual(varDbaQueryDtInt, "ACTUAL-DAY") )
         {
            varBeginDateTime = DateTime.Now;
         }
         else if (clsFunction.IsEqual(varDbaQueryDtInt, "ACTUAL-WEEK") )
         {
            // DayOfWeek numbers Sunday as 0, so the week starts on Sunday. For example, Wednesday
            // (3) steps back 3 days.
            if ( varCurrentDayOfWeek == DayOfWeek.Sunday )
            {
               varBeginDateTime = DateTime.Now;
            }
            else
            {
               double varAddDays = 0;
               // Subtracts the weekday number to land on the preceding Sunday; this keeps the time
               // of day from Now.
               varAddDays = 0 - (double)(Convert.ToInt32(varCurrentDayOfWeek));
               varBeginDateTime = DateTime.Now.AddDays(varAddDays);
            }
         }
         else if (clsFunction.IsEqual(varDbaQueryDtInt, "ACTUAL-MONTH") )
         {
            // Midnight on the first day of the current month.
            varBeginDateTime = new DateTime(varCurrentYear, varCurrentMonth, 1);
         }
         else if (clsFunction.IsEqual(varDbaQueryDtInt, "LAST-03-DAYS") )
         {
            varBeginDateTime = DateTime.Now.AddDays(-3);
         }
         else if (clsFunction.IsEqual(varDbaQueryDtInt, "LAST-05-DAYS") )
         {
            varBeginDateTime = DateTime.Now.AddDays(-5);
         }
         else if (clsFunction.IsEqual(varDbaQueryDtInt, "LAST-07-DAYS") )
         {
            varBeginDateTime = DateTime.Now.AddDays(-7);
         }
         else if (clsFunction.IsEqual(varDbaQueryDtInt, "LAST-09-DAYS") )
         {
            varBeginDateTime = DateTime.Now.AddDays(-9);
         }
         else if (clsFunction.IsEqual(varDbaQueryDtInt, "LAST-15-DAYS") )
         {
            varBeginDateTime = DateTime.Now.AddDays(-15);
         }
         else if (clsFunction.IsEqual(varDbaQueryDtInt, "LAST-30-DAYS") )
         {
            varBeginDateTime = DateTime.Now.AddDays(-30);
         }
         else if (clsFunction.IsEqual(varDbaQueryDtInt, "LAST-45-DAYS") )
         {
            varBeginDateTime = DateTime.Now.AddDays(-45);
         }
         else if (clsFunction.IsEqual(varDbaQueryDtInt, "LAST-60-DAYS") )
         {
            varBeginDateTime = DateTime.Now.AddDays(-60);
         }
         else if (clsFunction.IsEqual(varDbaQueryDtInt, "LAST-90-DAYS") )
         {
            varBeginDateTime = DateTime.Now.AddDays(-90);
         }

         // The BeginDate parameter acts as the earliest allowed start. When it is empty, it
         // defaults to today minus 90 days.
         string varDbaQueryBeginDt = await this._clsDataParam.funcGetAsync("BeginDate", true, false, false);
         if (clsFunction.IsEmpty(varDbaQueryBeginDt) == true)
         {
            DateTime varAuxDate = DateTime.Today;
            varAuxDate = varAuxDate.AddDays(-90);

            varDbaQueryBeginDt = varAuxDate.ToString("dd/MM/yyyy");
         }
         // Parses the dd/MM/yyyy text into a DateTime so it can be compared with the computed
         // start.
         DateTime varParamBeginDate = clsFunction.funcGetBrlDate(varDbaQueryBeginDt);

         // The later of the two dates wins. For example, on 20/05 LAST-30-DAYS gives 20/04; with
         // BeginDate 01/05 the result is 01/05, and with BeginDate 01/01 it stays 20/04.
         if (varBeginDateTime > varParamBeginDate)
         {
            varStrScope.BeginDate = varBeginDateTime.ToString("dd/MM/yyyy");
         }
         else
         {
            varStrScope.BeginDate = varParamBeginDate.ToString("dd/MM/yyyy");
         }

         return varStrScope;
      }
   }
}
