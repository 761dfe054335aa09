namespace OrderFolderWatcher {
    // state.json 里一条已建文件夹的订单记录
    class OrderRec {
        public string fingerprint, folder, date, orderNo;
    }
}
