/*
 * Builds and runs a SELECT from a fixed column-and-table text plus filters and orderings. The
 * database object translates each filter and ordering into text, so the SQL wording stays with
 * that object. Read resets the fragments and lets the filters and orderings fill them in list
 * order. It then joins them as SELECT, an optional TOP, the columns, an optional WHERE and an
 * optional ORDER BY.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Timers;
using System.Windows;
using System.Data;

namespace Lorrator.LPAView.Models.Database
{
    class ResultsQuery
    {
        private string columnsText;
        private string topRowsText;
        private string whereText;
        private string orderByText;

        private List<IDBFilter> filters;
        private List<IDBOrdering> orderings;

        public ResultsQuery(string columns, List<IDBFilter> filters, List<IDBOrdering> orderings)
        {
            this.columnsText = columns;
            this.filters = filters;
            this.orderings = orderings;
        }

        public IDataReader Read(ILPADatabase lpaInterface)
        {
            StringBuilder sqlBuilder = new StringBuilder();
            sqlBuilder.Append("SELECT");

            // Reset on every call, so the same query object can be read more than once without
            // fragments piling up.
            topRowsText = String.Empty;
            whereText = String.Empty;
            orderByText = String.Empty;

            if (filters != null)
            {
                foreach (IDBFilter filter in filters)
                {
                    lpaInterface.AddFilter(ref topRowsText, ref whereText, filter);
                }
            }

            if (orderings != null)
            {
                foreach (IDBOrdering ordering in orderings)
                {
                    lpaInterface.AddOrdering(ref orderByText, ordering);
                }
            }

            // TOP has to sit between SELECT and the column list, so it is appended before
            // columnsText.
            if (topRowsText != String.Empty)
            {
                sqlBuilder.Append(" ");
                sqlBuilder.Append(topRowsText);
            }

            sqlBuilder.Append(" ");
            sqlBuilder.Append(columnsText);

            if (whereText != String.Empty)
            {
                sqlBuilder.Append(" ");
                sqlBuilder.Append(whereText);
            }

            if (orderByText != String.Empty)
            {
                sqlBuilder.Append(" ");
                sqlBuilder.Append(orderByText);
            }

            string sqlCommand = sqlBuilder.ToString();
            return lpaInterface.DatabaseInterface.ExecuteReader(sqlCommand);
        }
    }
}
