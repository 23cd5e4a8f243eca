namespace TaskRecorder.Shared.Properties {
    /// <summary>
    ///   Класс ресурса со строгой типизацией для поиска локализованных строк и т.д.
    /// </summary>
    // Этот класс создан автоматически классом StronglyTypedResourceBuilder
    // с помощью такого средства, как ResGen или Visual Studio.
    // Чтобы добавить или удалить член, измените файл .ResX и снова запустите ResGen
    // с параметром /str или перестройте свой проект VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   Возвращает кэшированный экземпляр ResourceManager, использованный этим классом.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("TaskRecorder.Shared.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Перезаписывает свойство CurrentUICulture текущего потока для всех
        ///   обращений к ресурсу с помощью этого класса ресурса со строгой типизацией.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Автор.
        /// </summary>
        public static string Assignment_Autor {
            get {
                return ResourceManager.GetString("Assignment_Autor", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Отмена.
        /// </summary>
        public static string Cancel {
            get {
                return ResourceManager.GetString("Cancel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Расширение Chrome &apos;User action analyzer&apos; установлено и работает без ошибок.
        /// </summary>
        public static string ChromeExtensionInstalled {
            get {
                return ResourceManager.GetString("ChromeExtensionInstalled", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Расширение Chrome &apos;User action analyzer&apos; не установлено или настроен неверный адрес Native Message Host.
        /// </summary>
        public static string ChromeExtensionNotInstalled {
            get {
                return ResourceManager.GetString("ChromeExtensionNotInstalled", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Показать больше задач.
        /// </summary>
        public static string Click_View_More {
            get {
                return ResourceManager.GetString("Click_View_More", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Выполнено.
        /// </summary>
        public static string Completed {
            get {
                return ResourceManager.GetString("Completed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Проблема с подключением.
        /// </summary>
        public static string Connection_Problem {
            get {
                return ResourceManager.GetString("Connection_Problem", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Ошибка подключения к серверу.
        /// </summary>
        public static string ConnectionFailed {
            get {
                return ResourceManager.GetString("ConnectionFailed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Подключение к серверу успешно установлено.
        /// </summary>
        public static string ConnectionSuccessful {
            get {
                return ResourceManager.GetString("ConnectionSuccessful", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Произошла ошибка при проверке сети.
        /// </summary>
        public static string ConnectionTest {
            get {
                return ResourceManager.GetString("ConnectionTest", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Обратитесь к системному администратору.
        /// </summary>
        public static string ContactSA {
            get {
                return ResourceManager.GetString("ContactSA", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Копировать путь до папки с логами.
        /// </summary>
        public static string CopyLogPath {
            get {
                return ResourceManager.GetString("CopyLogPath", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Включена запись в темном режиме, но у вас нет нужной версии лицензии.
        /// </summary>
        public static string DarkRecordingOnBaseLocalLicense {
            get {
                return ResourceManager.GetString("DarkRecordingOnBaseLocalLicense", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Срок выполнения.
        /// </summary>
        public static string Dead_Line {
            get {
                return ResourceManager.GetString("Dead_Line", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Скачать.
        /// </summary>
        public static string Download {
            get {
                return ResourceManager.GetString("Download", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Расширение &apos;{0}&apos; для &apos;{1}&apos; установлено и работает без ошибок.
        /// </summary>
        public static string ExtensionFormat {
            get {
                return ResourceManager.GetString("ExtensionFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Не удалось запустить.
        /// </summary>
        public static string FailedToLaunch {
            get {
                return ResourceManager.GetString("FailedToLaunch", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Скачать плагин.
        /// </summary>
        public static string GetPlugin {
            get {
                return ResourceManager.GetString("GetPlugin", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Установлено.
        /// </summary>
        public static string Installed {
            get {
                return ResourceManager.GetString("Installed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Record Task.
        /// </summary>
        public static string Main_Window_Name {
            get {
                return ResourceManager.GetString("Main_Window_Name", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Монитор задач.
        /// </summary>
        public static string Monitor_Name {
            get {
                return ResourceManager.GetString("Monitor_Name", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на У вас пока нет зарегистрированных задач.
        /// </summary>
        public static string No_Tasks {
            get {
                return ResourceManager.GetString("No_Tasks", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на В данный момент доступна только темная запись.
        /// </summary>
        public static string OnlyDarkLicense {
            get {
                return ResourceManager.GetString("OnlyDarkLicense", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Показать в папке.
        /// </summary>
        public static string OpenExplorer {
            get {
                return ResourceManager.GetString("OpenExplorer", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Плагины и расширения.
        /// </summary>
        public static string PluginsAndExtensions {
            get {
                return ResourceManager.GetString("PluginsAndExtensions", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Процесс уже запущен ({0}).
        /// </summary>
        public static string ProcessAlreadyStarted {
            get {
                return ResourceManager.GetString("ProcessAlreadyStarted", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Переподключить.
        /// </summary>
        public static string Reconect {
            get {
                return ResourceManager.GetString("Reconect", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Запись приостановлена. Для возобновления перейдите к записи задачи.
        /// </summary>
        public static string Recording_Paused {
            get {
                return ResourceManager.GetString("Recording_Paused", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Идёт запись задачи: {0}.
        /// </summary>
        public static string Recording_Task {
            get {
                return ResourceManager.GetString("Recording_Task", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Вернуться в задачу.
        /// </summary>
        public static string Repeat {
            get {
                return ResourceManager.GetString("Repeat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Сохранить.
        /// </summary>
        public static string Save {
            get {
                return ResourceManager.GetString("Save", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Данные уже отправлены другим рекордером или рекордер, который записал задачу еще не отправил данные.
        /// </summary>
        public static string SendAnotherRecorderDataWait {
            get {
                return ResourceManager.GetString("SendAnotherRecorderDataWait", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Отправить.
        /// </summary>
        public static string SendData {
            get {
                return ResourceManager.GetString("SendData", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на События отправляются на сервер.
        /// </summary>
        public static string SendEvents {
            get {
                return ResourceManager.GetString("SendEvents", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Всего задач: {0}.
        /// </summary>
        public static string Task_Count {
            get {
                return ResourceManager.GetString("Task_Count", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Список задач был изменён. Пожалуйста, заново войдите в режим записи.
        /// </summary>
        public static string Task_List_Changed {
            get {
                return ResourceManager.GetString("Task_List_Changed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Записать задачу.
        /// </summary>
        public static string Task_Recording {
            get {
                return ResourceManager.GetString("Task_Recording", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Благодарим за выполненное задание.
        /// </summary>
        public static string Thank {
            get {
                return ResourceManager.GetString("Thank", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Закрыть.
        /// </summary>
        public static string Tray_Exit {
            get {
                return ResourceManager.GetString("Tray_Exit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Открыть.
        /// </summary>
        public static string Tray_Open {
            get {
                return ResourceManager.GetString("Tray_Open", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Вы уверены? Присутствуют записанные, но не отправленные задачи!.
        /// </summary>
        public static string UnrecordedTasksExists {
            get {
                return ResourceManager.GetString("UnrecordedTasksExists", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Адрес веб-страницы.
        /// </summary>
        public static string Url_Adress {
            get {
                return ResourceManager.GetString("Url_Adress", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Не удалось запустить {0} с повышенными правами.
        /// </summary>
        public static string UrlAdminRightsRequired {
            get {
                return ResourceManager.GetString("UrlAdminRightsRequired", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Активация успешна.
        /// </summary>
        public static string WaitActivation {
            get {
                return ResourceManager.GetString("WaitActivation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Вы уверены, что хотите закрыть {0}?.
        /// </summary>
        public static string WantCloseProcesses {
            get {
                return ResourceManager.GetString("WantCloseProcesses", resourceCulture);
            }
        }
    }
}
