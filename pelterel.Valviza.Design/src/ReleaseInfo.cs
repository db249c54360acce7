using System;

namespace pelterel.Valviza.Design
{
    /// <summary>
    /// Описывает информацию о релизе
    /// </summary>
    public static class ReleaseInfo
    {
        /// <summary>
        /// Задает и получает дату релиза
        /// </summary>
        public static string DateOfRelease = "2015-10-26";

        /// <summary>
        /// Задает и получает текущую версию программы
        /// </summary>
        public static Version ActualVersion = new Version(7, 0, 4, 14);

        /// <summary>
        /// Задает и получает адрес сайта программы
        /// </summary>
        public static string OfficialSite = "http://designer.example/";

        /// <summary>
        /// Задает и получает адрес страницы сабине вконтакте
        /// </summary>
        public static string OfficialVK = "http://community.example/club";

        /// <summary>
        /// Задает и получает почту для отзывов
        /// </summary>
        public static string FeedbackMail = "feedback@designer.example";
    }
}
