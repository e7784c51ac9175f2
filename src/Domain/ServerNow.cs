/*
 * Holds a server time parsed from text in the fixed day-month-year, 24-hour format, using the
 * invariant culture.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;

namespace Dorbera.Tecnologia.EscalaSwarm.Domain
{
      internal class ServerNow
      {
        private DateTime _date;
        public DateTime Date { get { return this._date; } }
        public ServerNow(string date)
        {
            try
            {
                this._date = DateTime.ParseExact(date, "dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture);
            }
            catch 
            {
                // Any parse failure, including null input, falls back to the local machine clock.
                this._date = DateTime.Now;
            }
        }
      }
}
