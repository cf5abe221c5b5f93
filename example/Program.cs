/*
 * Builds an in-memory DataSet with a two-root decision tree, one evaluation's answer and dimension
 * scores, a user's scores to total, and two care-level bands. It then runs RecursiveTree,
 * FilterEvaMsg and Compute on one Decision instance and prints each result, using the same table
 * and column names the tests build.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace LongTermCare.Example
{
    // Plays the caller: fills one DataSet as the evaluation system would, then runs the three jobs.
    public class Program
    {
        // Each column takes the type of its value in the first row.
        private static void AddTable(DataSet ds, string sName, string[] columns, params object[][] rows)
        {
            DataTable dt = ds.Tables.Add(sName);
            for (int i = 0; i < columns.Length; i++)
            {
                // Taking the type from rows[0] needs at least one row, and later rows must hold
                // values that convert to that type; the doubles in MS_CARELEVEL make those two
                // columns double.
                dt.Columns.Add(columns[i], rows[0][i].GetType());
            }
            foreach (object[] row in rows)
            {
                dt.Rows.Add(row);
            }
        }

        public static void Main()
        {
            DataSet ds = new DataSet();
            // The answer "1" to Q01 is a whole token of A's left rule "0,1", so by the rule the
            // tests check the walk takes A1.
            AddTable(ds, "MS_BTREE", new[] { "BT_BASECODE", "BT_CODE", "BT_PARENT", "BT_RL", "BT_NAME", "BT_NODETYPE", "BT_NODECODE", "BT_LRULE", "BT_RRULE" },
                new object[] { "CMS", "A", "root", "L", "進食能力", "1", "Q01", "0,1", "2,3" },
                new object[] { "CMS", "A1", "A", "L", "需協助", "3", "Y", "", "" },
                new object[] { "CMS", "A2", "A", "R", "可自理", "3", "N", "", "" },
                new object[] { "CMS", "B", "root", "L", "認知功能", "2", "D02", "3", "4" },
                new object[] { "CMS", "B1", "B", "L", "輕度", "3", "1", "", "" },
                new object[] { "CMS", "B2", "B", "R", "重度", "3", "2", "", "" });
            // The answer, and the "code:score|..." text, must be the first column of their tables.
            AddTable(ds, "EVA_MEASURE_ANSWER", new[] { "MSA_ANSWER", "MSA_SN", "MSA_QUCODE" },
                new object[] { "1", "SN001", "Q01" });
            AddTable(ds, "EVA_MEASURE", new[] { "MS_RESULT", "MS_SN" },
                new object[] { "D01:2|D02:5", "SN001" });
            AddTable(ds, "EVA_MEASURE_FORCOMPUTE", new[] { "MS_USERID", "MS_BASECODE", "MS_EVASCORE", "MS_RESULT" },
                new object[] { "U001", "CMS", "ADL:12|IADL:6", "D01:2|D02:5" });
            AddTable(ds, "MS_DIMENSION", new[] { "DMS_CODE", "DMS_BASECODE", "DMS_NAME" },
                new object[] { "D01", "CMS", "身體功能" },
                new object[] { "D02", "CMS", "認知功能" });
            // The scores above total 25 (12 + 6 + 2 + 5), which lies in the second band, 20.0 to
            // 39.99.
            AddTable(ds, "MS_CARELEVEL", new[] { "CL_BASECODE", "CL_LTIME", "CL_UTIME", "CL_CAREPRICE", "CP_PRICE" },
                new object[] { "CMS", 0.0, 19.99, "第2級", "10020" },
                new object[] { "CMS", 20.0, 39.99, "第3級", "15460" });

            Decision decision = new Decision();
            List<string> lstReturn = new List<string>();
            // The list and sRoot go by ref, so both must be variables; the list collects one line
            // per tree.
            string sRoot = "";
            decision.RecursiveTree(ds, "CMS", "root", "L", "SN001", ref lstReturn, ref sRoot);
            Console.WriteLine("RecursiveTree:");
            foreach (string sLine in lstReturn)
            {
                Console.WriteLine("  " + sLine);
            }
            // FilterEvaMsg takes the lines joined by '|' and, as the tests expect, returns an
            // empty string if any line holds an error.
            Console.WriteLine("FilterEvaMsg: " + decision.FilterEvaMsg(string.Join("|", lstReturn)));
            Console.WriteLine("Compute: " + decision.Compute(ds, "U001", "CMS"));
        }
    }
}
