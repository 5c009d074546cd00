/*
 * Downloads the company list as JSON from the form's company URL and rebuilds the form's
 * per-symbol lookup tables from it. Each record fills the exchange, industry code, name and nine
 * numeric fundamentals tables under the same symbol key, and becomes a Company in the returned
 * list. The tables are cleared before the download, so each call replaces what an earlier call
 * stored.
 */
using RenneBex.objects;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Windows.Forms;

namespace RenneBex
{
	public partial class DataFeedForm : Form
	{
		public List<Company> getAllCompany()
		{
			List<Company> result = new List<Company>();
			// Clearing happens before the request, so if the download or parsing throws, the
			// tables stay empty or hold only the records read so far.
			hashStockExchange.Clear();
			hashStockIcb.Clear();
			hashStockName.Clear();
			hashStockBookValuePerShare.Clear();
			hashStockForwardEPS.Clear();
			hashStockEPS.Clear();
			hashStockEPSEstNextYear.Clear();
			hashStockEPSEstNextQuarter.Clear();
			hashStockEPSEstCurrentYear.Clear();
			hashStockProfitMargin.Clear();
			hashStockReturnOnAssets.Clear();
			hashStockReturnOnEquity.Clear();
			using (WebClient webClient = new WebClient())
			{
				// The response is decoded as UTF-8 so non-ASCII company names come through intact.
				webClient.Encoding = System.Text.Encoding.UTF8;
				string value = webClient.DownloadString(this.COMPANY_NAME_URL);
				dynamic json = JObject.Parse(value);
				int index = 0;
				// The loop runs totalCount times, re-reading that field on each pass, and takes
				// record index from the data array.
				while (index < int.Parse(json.totalCount.ToString()))
				{
					string idText = json["data"][index]["id"].ToString();
					int companyId = int.Parse(idText);
					string symbol = json["data"][index]["symbol"].ToString();
					string companyName = json["data"][index]["company"].ToString();
					string exchangeId = json["data"][index]["stock_exchange_company_id"].ToString();
					// Every table is keyed by the lowercased, trimmed symbol, so " ABC" becomes
					// "abc".
					hashStockExchange.Add(symbol.ToLower().Trim(), exchangeId);
					hashStockIcb.Add(symbol.ToLower().Trim(), json["data"][index]["icb"].ToString());
					hashStockName.Add(symbol.ToLower().Trim(), companyName);
					// The en-US culture makes the period the decimal separator on any machine, so
					// "1.25" parses as 1.25.
					this.hashStockBookValuePerShare.Add(symbol.ToLower().Trim(), float.Parse(json["data"][index]["BookValuePerShare"].ToString(), CultureInfo.GetCultureInfo("en-US")));
					this.hashStockForwardEPS.Add(symbol.ToLower().Trim(), float.Parse(json["data"][index]["ForwardEPS"].ToString(), CultureInfo.GetCultureInfo("en-US")));
					this.hashStockEPS.Add(symbol.ToLower().Trim(), float.Parse(json["data"][index]["EPS"].ToString(), CultureInfo.GetCultureInfo("en-US")));
					this.hashStockEPSEstCurrentYear.Add(symbol.ToLower().Trim(), float.Parse(json["data"][index]["EPSEstCurrentYear"].ToString(), CultureInfo.GetCultureInfo("en-US")));
					this.hashStockEPSEstNextYear.Add(symbol.ToLower().Trim(), float.Parse(json["data"][index]["EPSEstNextYear"].ToString(), CultureInfo.GetCultureInfo("en-US")));
					this.hashStockEPSEstNextQuarter.Add(symbol.ToLower().Trim(), float.Parse(json["data"][index]["EPSEstNextQuarter"].ToString(), CultureInfo.GetCultureInfo("en-US")));
					this.hashStockProfitMargin.Add(symbol.ToLower().Trim(), float.Parse(json["data"][index]["ProfitMargin"].ToString(), CultureInfo.GetCultureInfo("en-US")));
					this.hashStockReturnOnAssets.Add(symbol.ToLower().Trim(), float.Parse(json["data"][index]["ReturnOnAssets"].ToString(), CultureInfo.GetCultureInfo("en-US")));
					this.hashStockReturnOnEquity.Add(symbol.ToLower().Trim(), float.Parse(json["data"][index]["ReturnOnEquity"].ToString(), CultureInfo.GetCultureInfo("en-US")));
					// The Company keeps the symbol exactly as received, not the normalized key.
					Company item = new Company(symbol, companyName);
					result.Add(item);
					index++;
				}
			}
			return result;
		}
	}
}
