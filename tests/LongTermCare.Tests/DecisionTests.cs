/*
 * Checks Decision against small DataSets built in memory. TreeSet, TwoTrees and Walk feed the tree
 * tests: RecursiveTree must give one line per tree, and FilterEvaMsg must shorten those lines to a
 * summary. ComputeSet feeds the Compute tests, which check the care level and price picked from
 * summed scores, the messages returned without a price, and parsing under another culture.
 */
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Xunit;

namespace LongTermCare.Tests
{
    public class DecisionTests
    {
        // Each node is { BT_CODE, BT_PARENT, BT_RL, BT_NAME, BT_NODETYPE, BT_NODECODE, BT_LRULE, BT_RRULE }
        // under base code B1; evaluation S1 answers question Q1 with sAnswer and has dimension
        // scores sMsResult.
        private static DataSet TreeSet(string sAnswer, string sMsResult, params string[][] nodes)
        {
            DataSet ds = new DataSet();
            DataTable dt = ds.Tables.Add("MS_BTREE");
            foreach (string sColumn in new[] { "BT_BASECODE", "BT_CODE", "BT_PARENT", "BT_RL", "BT_NAME", "BT_NODETYPE", "BT_NODECODE", "BT_LRULE", "BT_RRULE" })
            {
                dt.Columns.Add(sColumn);
            }
            foreach (string[] node in nodes)
            {
                // Concat puts "B1" first as BT_BASECODE, so each eight-item node lines up with the
                // remaining columns; all columns are untyped and so hold strings.
                dt.Rows.Add(new object[] { "B1" }.Concat(node).ToArray());
            }
            dt = ds.Tables.Add("EVA_MEASURE_ANSWER");
            dt.Columns.Add("MSA_ANSWER");
            dt.Columns.Add("MSA_SN");
            dt.Columns.Add("MSA_QUCODE");
            dt.Rows.Add(sAnswer, "S1", "Q1");
            dt = ds.Tables.Add("EVA_MEASURE");
            dt.Columns.Add("MS_RESULT");
            dt.Columns.Add("MS_SN");
            dt.Rows.Add(sMsResult, "S1");
            return ds;
        }

        private static List<string> Walk(DataSet ds, string sBaseCode)
        {
            List<string> lstReturn = new List<string>();
            string sRoot = "";
            // The walk starts at the "root" parent on side "L" with a fresh list, the way Program
            // calls it, and reads evaluation S1.
            new Decision().RecursiveTree(ds, sBaseCode, "root", "L", "S1", ref lstReturn, ref sRoot);
            return lstReturn;
        }

        private static DataSet TwoTrees()
        {
            // Q1 is answered "3", which is not in the left rule "1,2" but is in the right rule
            // "3", giving QR. D reads D1's score 2 out of "D0:9|D1:2", and the expected path is
            // its left child DL.
            return TreeSet("3", "D0:9|D1:2",
                new[] { "Q", "root", "L", "T1", "1", "Q1", "1,2", "3" },
                new[] { "QL", "Q", "L", "low", "3", "A", "", "" },
                new[] { "QR", "Q", "R", "high", "3", "B", "", "" },
                new[] { "D", "root", "L", "T2", "2", "D1", "3", "5" },
                new[] { "DL", "D", "L", "light", "3", "C", "", "" },
                new[] { "DR", "D", "R", "heavy", "3", "D", "", "" });
        }

        [Fact]
        public void RecursiveTree_WalksEachTreeToItsResult()
        {
            // The sequence must match in order, so the lines are expected in the order the root
            // rows were added.
            Assert.Equal(new[] { "T1:high(QR)=B", "T2:light(DL)=C" }, Walk(TwoTrees(), "B1"));
        }

        [Fact]
        public void FilterEvaMsg_KeepsTreeAndResult()
        {
            // Each "tree:name(code)=result" line shrinks to "tree:result".
            Assert.Equal("T1:B|T2:C", new Decision().FilterEvaMsg(string.Join("|", Walk(TwoTrees(), "B1"))));
        }

        [Fact]
        public void FilterEvaMsg_DropsSummaryOnAnyError()
        {
            // A single line holding "[error]" empties the whole summary, even though the other
            // line is valid.
            Assert.Equal("", new Decision().FilterEvaMsg("T1:high(QR)=B|T2:[error]x"));
        }

        // Rules match whole tokens, and the left rule is tried before the right one.
        [Theory]
        [InlineData("2", "1,2", "T:left(L)=A")]
        [InlineData("1", "12", "T:[error]T(Q)S1題目Q1的答案不在左右路規則範圍內")]
        public void RecursiveTree_MatchesQuestionRules(string sAnswer, string sLRule, string sExpected)
        {
            // With the answer "1" and the left rule "12", neither "12" nor the right rule "2,3"
            // has the token "1", so an error line is expected instead of a branch.
            DataSet ds = TreeSet(sAnswer, "",
                new[] { "Q", "root", "L", "T", "1", "Q1", sLRule, "2,3" },
                new[] { "L", "Q", "L", "left", "3", "A", "", "" },
                new[] { "R", "Q", "R", "right", "3", "B", "", "" });
            Assert.Equal(new[] { sExpected }, Walk(ds, "B1"));
        }

        [Theory]
        [InlineData("B1", "2", "D1", "T:[error]T(N)S1構面D1的分數不在左右路規則範圍內")]
        [InlineData("B1", "1", "Q1", "T:[error]N無左邊子點,將走向不正常結尾")]
        [InlineData("B1", "9", "Q1", "T:[error]T(N)尚未設定節點判斷類型")]
        [InlineData("B9", "1", "Q1", "B9:[error]查無任何決策樹")]
        public void RecursiveTree_ReportsErrors(string sBaseCode, string sNodeType, string sNodeCode, string sExpected)
        {
            // One root with no children. Type 2 reads D1 as 4 against rules "2" and "5" and
            // expects an out-of-range error. Type 1 matches the answer "2" to the left rule "2"
            // but finds no left child. Type 9 is an unset type. Base code B9 finds no tree and
            // prefixes the line with the base code.
            DataSet ds = TreeSet("2", "D1:4", new[] { "N", "root", "L", "T", sNodeType, sNodeCode, "2", "5" });
            Assert.Equal(new[] { sExpected }, Walk(ds, sBaseCode));
        }

        // User U1 of base code B1 has evaluation scores sEvaScore and dimension scores sMsResult;
        // levels are 0 to 10 and 10.5 to 20.
        private static DataSet ComputeSet(string sEvaScore, string sMsResult)
        {
            DataSet ds = new DataSet();
            DataTable dt = ds.Tables.Add("EVA_MEASURE_FORCOMPUTE");
            dt.Columns.Add("MS_USERID");
            dt.Columns.Add("MS_BASECODE");
            dt.Columns.Add("MS_EVASCORE");
            dt.Columns.Add("MS_RESULT");
            // Only this user's row exists, so any other user id finds nothing.
            dt.Rows.Add("U1", "B1", sEvaScore, sMsResult);
            dt = ds.Tables.Add("MS_DIMENSION");
            dt.Columns.Add("DMS_CODE");
            dt.Columns.Add("DMS_BASECODE");
            dt.Columns.Add("DMS_NAME");
            dt.Rows.Add("D1", "B1", "行動");
            dt.Rows.Add("D2", "B1", "認知");
            // D3 belongs to base code B2 and must not be added for B1.
            dt.Rows.Add("D3", "B2", "其他");
            dt = ds.Tables.Add("MS_CARELEVEL");
            dt.Columns.Add("CL_BASECODE");
            dt.Columns.Add("CL_LTIME", typeof(double));
            dt.Columns.Add("CL_UTIME", typeof(double));
            dt.Columns.Add("CL_CAREPRICE");
            dt.Columns.Add("CP_PRICE");
            // The bands leave a gap between 10 and 10.5, so the tests pin both edges exactly.
            dt.Rows.Add("B1", 0, 10, "CL1", "1000");
            dt.Rows.Add("B1", 10.5, 20, "CL2", "2000");
            return ds;
        }

        [Fact]
        public void Compute_AddsEvaluationAndDimensionScores()
        {
            // 2 + 3 from the evaluation, 4 + 3 from dimensions D1 and D2; D3 is another base code's.
            Assert.Equal("CL2|2000", new Decision().Compute(ComputeSet("E1:2|E2:3", "D1:4|D2:3|D3:10"), "U1", "B1"));
        }

        [Theory]
        [InlineData("E1:10", "CL1|1000")]
        [InlineData("E1:10.5", "CL2|2000")]
        public void Compute_LevelBoundsAreInclusive(string sEvaScore, string sExpected)
        {
            // An empty dimension string leaves only the evaluation score, so 10 sits on the first
            // band's upper edge and 10.5 on the second band's lower edge.
            Assert.Equal(sExpected, new Decision().Compute(ComputeSet(sEvaScore, ""), "U1", "B1"));
        }

        // Scores are read in the current culture; the total is compared in the filter's own syntax.
        [Fact]
        public void Compute_FindsLevelUnderCommaDecimalCulture()
        {
            CultureInfo ciOld = CultureInfo.CurrentCulture;
            // Under de-DE the comma is the decimal separator, so "10,5" reads as 10.5 and lands in
            // CL2; the finally block restores the culture even if the assertion fails.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal("CL2|2000", new Decision().Compute(ComputeSet("E1:10,5", ""), "U1", "B1"));
            }
            finally
            {
                CultureInfo.CurrentCulture = ciOld;
            }
        }

        [Theory]
        [InlineData("U9", "E1:1", "尚未進行評估|0")]
        [InlineData("U1", "", "無法試算|0")]
        [InlineData("U1", "E1", "Index was outside the bounds of the array.|0")]
        public void Compute_ReturnsMessageWithoutPrice(string sUserId, string sEvaScore, string sExpected)
        {
            // U9 has no row, an empty evaluation score cannot be computed, and "E1" has no ':' so
            // splitting it fails; each case returns a message followed by "|0".
            Assert.Equal(sExpected, new Decision().Compute(ComputeSet(sEvaScore, ""), sUserId, "B1"));
        }
    }
}
