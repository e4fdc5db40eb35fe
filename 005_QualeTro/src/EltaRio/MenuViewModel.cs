/*
 * Holds a fixed list of 27 region names in CmbContent, an ObservableCollection that notifies bound
 * views when items are added or removed. The constructor fills the list once, and only this class
 * can replace it because the setter is private.
 */
using System.Collections.ObjectModel;

namespace EltaRio
{
    class ViewModel
    {
        public ObservableCollection<string> CmbContent { get; private set; }

        public ViewModel()
        {
            // The order here is the display order, and the first entry is the same value that
            // UserDataContainer uses as its default ST.
            CmbContent = new ObservableCollection<string>
           {
                "Київ",
                "Севастополь",
                "АР Крим",
                "Вінницька",
                "Волинська",
                "Дніпропетровська",
                "Донецька",
                "Житомирська",
                "Закарпатська",
                "Запорізька",
                "Івано-Франківська",
                "Київська",
                "Кіровоградська",
                "Луганська",
                "Львівська",
                "Миколаївська",
                "Одеська",
                "Полтавська",
                "Рівненська",
                "Сумська",
                "Тернопільська",
                "Харківська",
                "Херсонська",
                "Хмельницька",
                "Черкаська",
                "Чернігівська",
                "Чернівецька"
           };
        }
    }
}
