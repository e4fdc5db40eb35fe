using System;

namespace CAWebApi.Model.Enum
{
    /// <summary>
    /// No values are given, so each name's number is its position. Unknown is 0 and the default, so
    /// inserting a name shifts every later one.
    /// </summary>
    public enum RequestStatus
    {
        Unknown, //Статус заявки невідомий
        NotFound, //Заявка не визначена
        NotCompleted, //Заявка не завершена
        Received, //Заявку прийнято
        Processing, //Заявку обробляється
        Refused, //Відмова
        WaitConfirmation, //При ідентифікації зроблено деякі примітки, які потребують офіційного підтвердження. Для одержання сертифіката, необхідно подати документ, що засвідчує особу під час ідентифікації
        CompletedWaitPublication, //На заявці вже є сертифікат, який заплановано до публікації
        Certified, //На заявці є активний сертифікат
        CompletedNotPublicated //Отримано сертифікат !
    }
}
