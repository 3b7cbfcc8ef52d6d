/*
 * Builds the store's three VIP plans from built-in texts and ids, lets the app config override
 * them, and tracks which plan is selected. The constructor finishes the list before publishing it
 * through StoreItems, and PayCommand then works on that same collection.
 */
using System;
using System.Collections.ObjectModel;
using Xamarin.Forms;
using Newtonsoft.Json.Linq;

namespace FormatConvert_Mobile.ViewModels
{
    public class StoreViewModel : BaseViewModel
    {
        public Command<StoreItemModel> PayCommand{get;set;}
        ObservableCollection<StoreItemModel> storeItems;
        public ObservableCollection<StoreItemModel> StoreItems {
            get => storeItems;
            set { SetProperty(ref storeItems, value); }
        }
        public StoreViewModel()
        {
            PayCommand = new Command<StoreItemModel>(OnPay);
            var storeItems = new ObservableCollection<StoreItemModel>(){
                new StoreItemModel(){
                    PriceText = "VIP ¥12/月",
                    DescText = "所有功能免费用",
                    Id = "com.example.docconv_month1",
                    IsSelected = false
                },
                new StoreItemModel(){
                    PriceText = "VIP ¥88/年",
                    DescText = "每月约¥7优惠近40%",
                    Id = "com.example.docconv_year",
                    IsSelected = false
                },
                new StoreItemModel(){
                    PriceText = "VIP ¥298永久",
                    DescText = "一次购买永久使用",
                    Id = "com.example.docconv_forever",
                    IsSelected = true
                }
            };
            // appCfg must already be loaded, since ContainsKey is called on it directly. Each jgs
            // entry picks a plan by 1-based idx and replaces only the keys it carries:
            // {"idx":2,"price":"X"} changes the second plan's price text and keeps its description
            // and id. An idx outside 1 to 3 throws.
            JObject appCfg = User.Shared().appCfg;
            if(appCfg.ContainsKey("jgs"))
            {
                var jgs = (JArray)appCfg["jgs"];
                for(var i = 0; i < jgs.Count; ++i)
                {
                    var jg = (JObject)jgs[i];
                    int idx = (int)jg["idx"];
                    var si = storeItems[idx-1];
                    if(jg.ContainsKey("price"))
                        si.PriceText = jg["price"].ToString();
                    if(jg.ContainsKey("desc"))
                        si.DescText = jg["desc"].ToString();
                    if(jg.ContainsKey("id"))
                        si.Id = jg["id"].ToString();
                    storeItems[idx-1] = si;
                }
            }
            StoreItems = storeItems;
        }
        /// <summary>
        /// Makes the tapped plan the only selected one: every plan is cleared first, then the
        /// tapped one is set, which turns its border white.
        /// </summary>
        public void OnPay(StoreItemModel storeItem)
        {
            Console.WriteLine(storeItem.Id);
            foreach(var si in storeItems)
            {
                si.IsSelected = false;
            }
            storeItem.IsSelected = true;
        }
    }
}
