/*
 * Walks decision trees stored as rows of a DataSet for one measurement, and prices a user's
 * evaluated care level. RecursiveTree starts at the nodes whose parent is "root" and branches left
 * or right on an answer code or a dimension score. It appends one line per finished leaf or per
 * error to a shared list, and each line is prefixed with the root node's name. FilterEvaMsg
 * reduces a '|'-joined set of leaf lines to "root:result" pairs. Compute adds up selected
 * dimension scores and evaluation scores, then looks up a care-level row for the total. Every
 * lookup sets RowFilter on a table's DefaultView, so that filter stays set on the DataSet after
 * each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;

namespace LongTermCare
{
    public class Decision
    {
        public Decision() { 
        }

        /// <summary>
        /// Doubles single quotes so a value stays inside a quoted RowFilter literal, for example
        /// O'Neil becomes O''Neil; null becomes an empty literal.
        /// </summary>
        private static string EscapeFilter(string sValue)
        {
            return sValue == null ? "" : sValue.Replace("'", "''");
        }

        /// <summary>
        /// Handles every node of tree sBT_BASECODE that hangs on side sBT_RL of parent sBT_PARENT,
        /// recursing into the chosen child side. Results accumulate in lstReturn across all levels,
        /// and sRoot is carried by ref so deeper calls use the name set at the top.
        /// </summary>
        public void RecursiveTree(DataSet ds, string sBT_BASECODE, string sBT_PARENT, string sBT_RL, string sMS_SN, ref List<string> lstReturn,ref string sRoot)
        {
            DataTable dt = new DataTable();
            try
            {
                dt = ds.Tables["MS_BTREE"];
                dt.DefaultView.RowFilter = "BT_BASECODE='" + EscapeFilter(sBT_BASECODE) + "' and BT_PARENT='" + EscapeFilter(sBT_PARENT) + "' and BT_RL='" + EscapeFilter(sBT_RL) + "'";
                // ToTable takes a snapshot, so the loop below is not disturbed when recursive
                // calls reset the shared MS_BTREE filter or dt is reassigned.
                dt = dt.DefaultView.ToTable();
                if (dt.Rows.Count > 0)
                {                   
                    foreach (DataRow dr in dt.Rows)                    
                    {
                        // Only the top-level call sets sRoot, and each root row replaces it before
                        // its own subtree is walked.
                        if(sBT_PARENT=="root"){
                            sRoot = dr["BT_NAME"].ToString();
                        }

                        // Type "1" branches on a question answer, "2" on a dimension score, and
                        // "3" is a leaf; any other value is recorded as an error.
                        switch (dr["BT_NODETYPE"].ToString())
                        {
                            case "1":
                                #region 題目型
                                dt = ds.Tables["EVA_MEASURE_ANSWER"];
                                dt.DefaultView.RowFilter = "MSA_SN='" + EscapeFilter(sMS_SN) + "' and MSA_QUCODE='" + EscapeFilter(dr["BT_NODECODE"].ToString())+ "' ";
                                dt = dt.DefaultView.ToTable();
                                string sResult = "";
                                if (dt.Rows.Count > 0)
                                {
                                    // Uses the first column of the first matching answer row; with
                                    // no answer row, sResult stays empty.
                                    sResult = dt.Rows[0][0].ToString();
                                }

                                // Wrapping both sides in commas makes this an exact match within
                                // the list: for the rule "1,2" and the answer "2", ",2," is found,
                                // but the answer "12" is not. The left rule is tested first, so an
                                // answer listed on both sides goes left. A missing answer (""
                                // gives ",,") matches an empty rule.
                                if(("," + dr["BT_LRULE"].ToString() + ",").Contains("," + sResult + ",")){
                                    RecursiveTree(ds, dr["BT_BASECODE"].ToString(), dr["BT_CODE"].ToString(), "L", sMS_SN,ref lstReturn,ref sRoot);
                                }else if (("," + dr["BT_RRULE"].ToString() + ",").Contains("," + sResult + ",")) { 
                                    RecursiveTree(ds, dr["BT_BASECODE"].ToString(), dr["BT_CODE"].ToString(), "R", sMS_SN, ref lstReturn, ref sRoot);
                                }else{
                                    lstReturn.Add(sRoot + ":[error]" + dr["BT_NAME"].ToString() + "(" + dr["BT_CODE"].ToString() + ")" + sMS_SN + "題目" + dr["BT_NODECODE"].ToString() + "的答案不在左右路規則範圍內");
                                }
                                break;
                                #endregion

                            case "2":
                                #region 構面決策樹                           
                                dt = ds.Tables["EVA_MEASURE"];
                                dt.DefaultView.RowFilter = "MS_SN='" + EscapeFilter(sMS_SN) + "' ";
                                dt = dt.DefaultView.ToTable();
                                string strScore = "";
                                if (dt.Rows.Count > 0)
                                {
                                    // Takes the first column of the measure row, which the loop
                                    // below reads as code:score segments.
                                    strScore = dt.Rows[0][0].ToString();
                                }

                                // MS_RESULT-style "code:score|code:score" text. If no segment's
                                // code equals BT_NODECODE, strScore keeps the whole joined string,
                                // and Single.Parse then fails into the catch below.
                                foreach (string sSplit in strScore.Split('|'))
                                {
                                    if (sSplit.Split(':')[0] == dr["BT_NODECODE"].ToString())
                                    {
                                        // A segment equal to the node code but without ':' throws
                                        // here, outside the inner try, so the outer catch records
                                        // it.
                                        strScore = sSplit.Split(':')[1];
                                        break;
                                    }
                                }
                                try
                                {
                                    // The score goes left when it is at or below BT_LRULE and
                                    // right when it is at or above BT_RRULE. With the rules 10 and
                                    // 20, a score of 10 goes left, 25 goes right, and 15 falls
                                    // into the error branch. Where the ranges overlap, left wins.
                                    // Single.Parse follows the current culture.
                                    if (Single.Parse(strScore) <= Single.Parse(dr["BT_LRULE"].ToString()))
                                    {
                                        RecursiveTree(ds, dr["BT_BASECODE"].ToString(), dr["BT_CODE"].ToString(), "L", sMS_SN, ref lstReturn, ref sRoot);
                                    }
                                    else if (Single.Parse(dr["BT_RRULE"].ToString()) <= Single.Parse(strScore))
                                    {
                                        RecursiveTree(ds, dr["BT_BASECODE"].ToString(), dr["BT_CODE"].ToString(), "R", sMS_SN, ref lstReturn, ref sRoot);
                                    }
                                    else
                                    {
                                        lstReturn.Add(sRoot + ":[error]" + dr["BT_NAME"].ToString() + "(" + dr["BT_CODE"].ToString() + ")" + sMS_SN + "構面" + dr["BT_NODECODE"].ToString() + "的分數不在左右路規則範圍內");
                                    }
                                }
                                catch (Exception e)
                                {
                                    // A parse failure is recorded, and the loop goes on to the
                                    // next sibling row.
                                    lstReturn.Add(sRoot + ":[error]" + dr["BT_NAME"].ToString() + "(" + dr["BT_CODE"].ToString() + ")" + e.Message);
                                }
                                break;
                                #endregion

                            case "3":
                                #region 決策結果                            
                                // A leaf line has the form root:name(code)=result, which is the
                                // shape FilterEvaMsg splits on ':' and '='.
                                lstReturn.Add(sRoot+":" + dr["BT_NAME"].ToString() + "(" + dr["BT_CODE"].ToString() + ")=" + dr["BT_NODECODE"].ToString());
                                break;
                                #endregion

                            default:
                                #region 未設定
                                lstReturn.Add(sRoot + ":[error]" + dr["BT_NAME"].ToString() + "(" + dr["BT_CODE"].ToString() + ")尚未設定節點判斷類型");
                                break;
                                #endregion
                        }
                    }
                }
                else
                {
                    if (sBT_PARENT == "root")
                    {
                        lstReturn.Add(sBT_BASECODE+":[error]查無任何決策樹");
                    }
                    else
                    {
                        // A parent with no child on the chosen side ends this path with an error
                        // line rather than a result.
                        lstReturn.Add(sRoot + ":[error]" + sBT_PARENT + "無" + (sBT_RL == "R" ? "右" : "左") + "邊子點,將走向不正常結尾");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other exception abandons the remaining rows at this level only; the caller's
                // loop carries on with its own siblings.
                lstReturn.Add(sBT_BASECODE + ":[error]" + ex.Message);
            }
        }

        /// <summary>
        /// If "[error]" appears anywhere, this returns an empty string. Otherwise each '|' segment
        /// a:b=c becomes a:c, for example "T:Node(N1)=X" gives "T:X". An empty input, or a segment
        /// without ':' or '=', throws an index exception.
        /// </summary>
        public string FilterEvaMsg(string sMsg)
        {
            string strResult = "";
            if (!sMsg.Contains("[error]"))
            {
                strResult = string.Join("|", Array.ConvertAll<string, string>(sMsg.Split('|'), delegate(string sSplit)
                 {
                     return sSplit.Split(':')[0] + ":" + sSplit.Split(':')[1].Split('=')[1];
                 }));
                
            }
            return strResult;
        }

        /// <summary>
        /// Returns "carePrice|govPrice". When no evaluation row is found, there is no score, or an
        /// exception occurs, the first part holds a message and the government price stays 0. When
        /// no care level matches, the result is "|0".
        /// </summary>
        public string Compute(DataSet ds,string sUserId,string sBaseCode) {
            string strResult = "";int intGovPrice = 0;
            DataTable dt = new DataTable();
            try
            {
                dt = ds.Tables["EVA_MEASURE_FORCOMPUTE"];
                dt.DefaultView.RowFilter = "MS_USERID='" + EscapeFilter(sUserId) + "' and MS_BASECODE='" + EscapeFilter(sBaseCode) + "' ";
                dt = dt.DefaultView.ToTable();
                if (dt.Rows.Count > 0)
                {
                    // Only the first row for the user and base code is used.
                    DataRow dr = dt.Rows[0]; 
                    if (dr["MS_EVASCORE"].ToString() != "")
                    {
                        float floSum = 0;
                        Dictionary<String, String> dicGrid = new Dictionary<string, string>();
                        dt = ds.Tables["MS_DIMENSION"];

                        #region 加總 勾選構面分數
                        // Builds an IN list from the codes of the code:score segments in
                        // MS_RESULT, limited to dimensions of this base code.
                        dt.DefaultView.RowFilter = "DMS_CODE in ('" + string.Join("','", Array.ConvertAll<string, string>(dr["MS_RESULT"].ToString().Split('|'), delegate(string sSplit){
                                                                                                                return EscapeFilter(sSplit.Split(':')[0]);
                                                                                                            })) + "') and DMS_BASECODE='" + EscapeFilter(sBaseCode) + "' ";
                        dt = dt.DefaultView.ToTable();
                        if (dt.Rows.Count > 0)
                        {
                            // Each matching dimension adds its score from MS_RESULT. For
                            // "D1:3|D2:4.5", floSum becomes 7.5. Two dimensions with the same
                            // DMS_NAME make dicGrid.Add throw, and the catch returns that message.
                            foreach (DataRow ddr in dt.Rows) {
                                String[] arrResult = dr["MS_RESULT"].ToString().Split('|');
                                foreach (String sz in arrResult) {
                                    if (ddr["DMS_CODE"].ToString() == sz.Split(':')[0]) {
                                        floSum += float.Parse(sz.Split(':')[1]);
                                        dicGrid.Add(ddr["DMS_NAME"].ToString(), float.Parse(sz.Split(':')[1]).ToString());
                                        break;
                                    }
                                }
                            }
                        }
                        #endregion

                        #region 加總 評估分數
                        float fTemp = 0;                        
                        // Adds the score part of each MS_EVASCORE segment, so "a:2|b:3" gives 5. A
                        // segment without ':' throws into the catch.
                        Array.ForEach<float>(Array.ConvertAll<string, float>(dr["MS_EVASCORE"].ToString().Split('|'), delegate(string sEachScore)
                        {
                            return float.Parse(sEachScore.Split(':')[1]);
                        }), delegate(float fEachScore)
                        {                           
                            fTemp += fEachScore;                                
                        });
                        #endregion

                        #region 查找評估等級
                        dt = ds.Tables["MS_CARELEVEL"];

                        // The total fTemp + floSum is written in the invariant form that the filter
                        // syntax reads, whatever the current culture. Bounds are inclusive on
                        // both ends: a total of 12.5 matches a level with CL_LTIME 10 and CL_UTIME
                        // 12.5. Only the first matching row is used.
                        dt.DefaultView.RowFilter = " CL_BASECODE='" + EscapeFilter(sBaseCode) + "' and CL_LTIME<=" + (fTemp + floSum).ToString(System.Globalization.CultureInfo.InvariantCulture) + " and CL_UTIME>=" + (fTemp + floSum).ToString(System.Globalization.CultureInfo.InvariantCulture) + " ";

                        dt = dt.DefaultView.ToTable();
                        if (dt.Rows.Count > 0)
                        {
                            // Only the first care-level row whose range holds the total is used.
                            DataRow ddr = dt.Rows[0];
                            strResult = ddr["CL_CAREPRICE"].ToString();
                            // CP_PRICE must parse as an int. If it fails, the message replaces the
                            // care price already set and the government price stays 0.
                            intGovPrice = int.Parse(ddr["CP_PRICE"].ToString());
                        }
                        #endregion
                    }
                    else
                    {
                        strResult = "無法試算";
                    }
                }
                else {
                    strResult = "尚未進行評估";
                }                
            }
            catch (Exception e)
            {
                strResult = e.Message;
            }
            return strResult+"|"+ intGovPrice;
        }
    }   
}
