namespace CaseSync {
    using App2;

    public sealed class CaseListStorage : App2.IDataSource {
        public bool Demo => false;

        public System.Collections.Generic.List<CaseFile> GetCases() =>
            LocalStore.LoadJson(Resources.Labels.UG(), new System.Collections.Generic.List<CaseFile>());

        public void SetCases(System.Collections.Generic.List<CaseFile> fascicoli) {
            // Prima di riscrivere l'elenco, copia il file corrente in quello di
            // riserva; una copia di riserva già esistente viene sovrascritta.
            string percorso = System.IO.Path.Combine(LocalStore.Cartella, Resources.Labels.UG());
            // On the first save there is no file to copy, so no backup exists yet. The backup
            // holds the list as it was before this call.
            if (System.IO.File.Exists(percorso)) {
                System.IO.File.Copy(percorso, System.IO.Path.Combine(LocalStore.Cartella, Resources.Labels.Ug()), true);
            }
            LocalStore.SaveJson(Resources.Labels.UG(), fascicoli);
        }
    }
}
