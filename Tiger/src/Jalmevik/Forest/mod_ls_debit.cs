/*
 * Plain data holders for a debit card record and for a card transaction request, with no logic.
 */
using System;

namespace Jalmevik.Forest
{
	/// <summary>
	/// Card record with amounts held as doubles, dates defaulting to DateTime.MinValue, and status
	/// starting at -1 until filled in.
	/// </summary>
	public class DebitCard
	{
		public string Id=string.Empty;
        public string Card_face = string.Empty;
		public string Password=string.Empty;
		public string Guest_id=string.Empty;
		public string Card_type=string.Empty;
		public string Card_stat=string.Empty;
		public double Card_value=0;
		public double Card_money=0;
		public double Card_use=0;
		public double Card_min=0;
        public DateTime Losedate = DateTime.MinValue;
		public string Remark=string.Empty;
		public double Card_pre=0;
		public DateTime MODITIME=DateTime.MinValue;
		public string ORGAN=string.Empty;
        public string CHECKIN = string.Empty;
		public double frozen=0;
		public int DEBITCHECK=0;
        public int status = -1;
        public string Errmsg = string.Empty;
        public string mess_a = string.Empty;
        public string mess_b = string.Empty;
    }

	/// <summary>
	/// Request fields for one card transaction: terminal, login, card, amount, date, receipt and
	/// bill details. Money defaults to 0 and every string defaults to empty.
	/// </summary>
	public class wudebit
	{
		public string POSID=string.Empty;
        public string LogID = string.Empty;
        public string LogPass = string.Empty;
        public string IpAddress = string.Empty;
		public string MAC=string.Empty;
        public string FunCode = string.Empty;
		public string CardID=string.Empty;
		public string CardFace=string.Empty;
		public string Password=string.Empty;
		public double Money=0;
		public string SaleDate=string.Empty;
		public string RecedNum=string.Empty;
		public string Receipt=string.Empty;
		public string Organ=string.Empty;
		public string Resume=string.Empty;
		public string Billid=string.Empty;
        public string comm_code = string.Empty;

	}
}
