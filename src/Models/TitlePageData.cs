/*
 * Persists the title-page choice lists, last-selected indices, Gemini request settings and audio
 * player size as one JSON document in the user's application data folder, using
 * DataContractJsonSerializer. Instance calls Load on first access and caches the result. Load
 * falls back to a fresh default object when the file is missing or unreadable, and it fills in
 * null members left by the serializer, which does not run constructors. AddToList,
 * SetLastSelectedIndex and ImportSettings call Save themselves, while the GeminiSettings helpers
 * only change memory and need a later Save on the owning TitlePageData. ExportSettings writes a
 * copy without API keys or model state, and ImportSettings merges a file into the current object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace WindowCapture.Models
{
    /// <summary>
    /// Модель данных для хранения редактируемых данных титульной страницы
    /// </summary>
    [DataContract]
    public class TitlePageData
    {
        /// <summary>
        /// Full path of the settings file, set once by the static constructor; Load and Save always
        /// use it, while ExportSettings and ImportSettings take their own paths.
        /// </summary>
        private static string dataPath;
        /// <summary>
        /// Cache behind Instance; it stays null until Instance is first read.
        /// </summary>
        private static TitlePageData instance;

        [DataMember]
        public string TemplatePath { get; set; }

        [DataMember]
        public string LastWorkNumber { get; set; }

        [DataMember]
        public List<string> Disciplines { get; set; }

        [DataMember]
        public List<string> Topics { get; set; }

        [DataMember]
        public List<string> Students { get; set; }

        [DataMember]
        public List<string> Groups { get; set; }

        [DataMember]
        public List<string> Teachers { get; set; }

        [DataMember]
        public LastSelectedIndices LastSelected { get; set; }

        /// <summary>
        /// Single stored key; ExportSettings writes it as null and ImportSettings leaves the
        /// current value untouched.
        /// </summary>
        [DataMember]
        public string GeminiApiKey { get; set; }

        [DataMember]
        public GeminiSettings Gemini { get; set; }

        [DataMember]
        public AudioPlayerSettings AudioPlayer { get; set; }

        static TitlePageData()
        {
            // Путь к файлу с данными
            string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // Resolves under the roaming application data folder, for example
            // ...\AppData\Roaming\WindowCapture\titlepage_data.json on Windows; the WindowCapture
            // folder may not exist yet, so Save creates it.
            dataPath = Path.Combine(appDataPath, "WindowCapture", "titlepage_data.json");
        }

        /// <summary>
        /// Конструктор
        /// </summary>
        public TitlePageData()
        {
            // Defaults for a first run or a failed load: empty strings and lists, work numbering
            // starting at "1", and fresh nested settings objects, so the reference members are
            // never null.
            TemplatePath = "";
            LastWorkNumber = "1";
            Disciplines = new List<string>();
            Topics = new List<string>();
            Students = new List<string>();
            Groups = new List<string>();
            Teachers = new List<string>();
            LastSelected = new LastSelectedIndices();
            GeminiApiKey = "";
            Gemini = new GeminiSettings();
            AudioPlayer = new AudioPlayerSettings();
        }

        /// <summary>
        /// Получить экземпляр класса (singleton-like)
        /// </summary>
        public static TitlePageData Instance
        {
            get
            {
                // Loads once on first access, and later reads return the same object, so changes
                // made through it are seen by every caller until Save writes them.
                if (instance == null)
                {
                    instance = Load();
                }
                return instance;
            }
        }

        /// <summary>
        /// Загрузить данные из JSON файла
        /// </summary>
        public static TitlePageData Load()
        {
            // Any failure here, whether unreadable file, malformed JSON or wrong types, falls
            // through to a fresh default instance. A corrupt file is first copied aside to .bak,
            // so the next Save does not lose it, and the cause reaches only the debug output.
            try
            {
                // A missing file is not an error: control skips to the final return and yields
                // defaults without making any .bak copy.
                if (File.Exists(dataPath))
                {
                    string json = File.ReadAllText(dataPath, Encoding.UTF8);
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(TitlePageData));

                    using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                    {
                        // The serializer creates the object without running the constructor, so
                        // any member absent from the JSON stays null here; GeminiSettings refills
                        // only its numeric members in OnDeserializing, not its strings or
                        // collections.
                        TitlePageData data = (TitlePageData)serializer.ReadObject(ms);
                        
                        // Инициализируем списки если они пустые
                        if (data != null)
                        {
                            // Each reference member is replaced when null so later code can
                            // dereference it without checks; string members such as TemplatePath
                            // are not replaced and may stay null.
                            if (data.Disciplines == null) data.Disciplines = new List<string>();
                            if (data.Topics == null) data.Topics = new List<string>();
                            if (data.Students == null) data.Students = new List<string>();
                            if (data.Groups == null) data.Groups = new List<string>();
                            if (data.Teachers == null) data.Teachers = new List<string>();
                            if (data.LastSelected == null) data.LastSelected = new LastSelectedIndices();
                            if (data.Gemini == null) data.Gemini = new GeminiSettings();
                            if (data.AudioPlayer == null) data.AudioPlayer = new AudioPlayerSettings();
                            
                            return data;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Ошибка загрузки TitlePageData: {ex.Message}");
                try { File.Copy(dataPath, dataPath + ".bak", true); } catch { }
            }

            // Reached when the file is missing, when ReadObject yields null, or after any caught
            // exception.
            return new TitlePageData();
        }

        /// <summary>
        /// Сохранить данные в JSON файл
        /// </summary>
        public bool Save()
        {
            try
            {
                // Создаем директорию если её нет
                var directory = Path.GetDirectoryName(dataPath);
                // Creating the folder first lets the very first Save succeed even if the
                // application data subfolder has never been made.
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(TitlePageData));
                
                using (var ms = new MemoryStream())
                {
                    // The whole object is written, including GeminiApiKey and the Gemini ApiKeys
                    // list, and the file is replaced on every call.
                    serializer.WriteObject(ms, this);
                    string json = Encoding.UTF8.GetString(ms.ToArray());
                    File.WriteAllText(dataPath, json, Encoding.UTF8);
                }
                // True only when serialization and the write both completed; any exception is sent
                // to debug output and reported as false.
                return true;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Ошибка сохранения TitlePageData: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Экспортировать настройки в указанный файл
        /// </summary>
        /// <param name="filePath">Путь к файлу для экспорта</param>
        /// <returns>True, если экспорт успешен</returns>
        public bool ExportSettings(string filePath)
        {
            // Builds a separate object so the live settings are not modified. The lists are copied
            // into new List instances, while LastSelected and AudioPlayer are the same objects as
            // the live ones. The Gemini copy keeps the tuning values and prompt but drops model
            // statuses, the key list and the last working model, and it resets the key index to 0,
            // so the exported file carries no API keys.
            try
            {
                // Создаем копию данных для экспорта, исключая ключ API
                TitlePageData dataToExport = new TitlePageData
                {
                    TemplatePath = this.TemplatePath,
                    LastWorkNumber = this.LastWorkNumber,
                    Disciplines = this.Disciplines != null ? new List<string>(this.Disciplines) : new List<string>(),
                    Topics = this.Topics != null ? new List<string>(this.Topics) : new List<string>(),
                    Students = this.Students != null ? new List<string>(this.Students) : new List<string>(),
                    Groups = this.Groups != null ? new List<string>(this.Groups) : new List<string>(),
                    Teachers = this.Teachers != null ? new List<string>(this.Teachers) : new List<string>(),
                    LastSelected = this.LastSelected,
                    GeminiApiKey = null, // Ключ API не экспортируется
                    Gemini = new GeminiSettings
                    {
                        Model = this.Gemini.Model,
                        ThinkingBudget = this.Gemini.ThinkingBudget,
                        MediaResolution = this.Gemini.MediaResolution,
                        SystemInstruction = this.Gemini.SystemInstruction,
                        ImageMaxSide = this.Gemini.ImageMaxSide,
                        ImageJpegQuality = this.Gemini.ImageJpegQuality,
                        MaxOutputTokens = this.Gemini.MaxOutputTokens,
                        MaxFallbackModels = this.Gemini.MaxFallbackModels,
                        ContextCharLimit = this.Gemini.ContextCharLimit,
                        ModelStatuses = null, // Статусы моделей не экспортируются
                        ApiKeys = null, // Ключи API не экспортируются
                        CurrentApiKeyIndex = 0,
                        LastWorkingModel = null // Последняя рабочая модель не экспортируется
                    },
                    AudioPlayer = this.AudioPlayer
                };

                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(TitlePageData));
                
                using (var ms = new MemoryStream())
                {
                    // dataToExport is serialized, not this; a path that cannot be written raises
                    // an exception, and the method then returns false.
                    serializer.WriteObject(ms, dataToExport);
                    string json = Encoding.UTF8.GetString(ms.ToArray());
                    File.WriteAllText(filePath, json, Encoding.UTF8);
                }
                
                return true;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Ошибка экспорта настроек: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Импортировать настройки из указанного файла
        /// </summary>
        /// <param name="filePath">Путь к файлу для импорта</param>
        /// <returns>True, если импорт успешен</returns>
        public bool ImportSettings(string filePath)
        {
            // Returns true only after Save succeeds on the merged result; if Save fails, the
            // merged values still stay in memory.
            try
            {
                // A missing file returns false without logging and without changing anything.
                if (!File.Exists(filePath))
                    return false;

                string json = File.ReadAllText(filePath, Encoding.UTF8);
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(TitlePageData));

                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    // As in Load, members absent from the file come back null, except the
                    // GeminiSettings numbers that OnDeserializing refills.
                    TitlePageData importedData = (TitlePageData)serializer.ReadObject(ms);
                    
                    if (importedData == null)
                        return false;

                    // These two strings are overwritten unconditionally with whatever the file
                    // holds, unlike the lists, which are merged.
                    this.TemplatePath = importedData.TemplatePath;
                    this.LastWorkNumber = importedData.LastWorkNumber;
                    
                    // Объединяем списки, добавляя только новые значения
                    MergeLists(this.Disciplines, importedData.Disciplines);
                    MergeLists(this.Topics, importedData.Topics);
                    MergeLists(this.Students, importedData.Students);
                    MergeLists(this.Groups, importedData.Groups);
                    MergeLists(this.Teachers, importedData.Teachers);
                    
                    // Обновляем индексы выбора
                    if (importedData.LastSelected != null)
                        this.LastSelected = importedData.LastSelected;
                    
                    // Обновляем настройки Gemini
                    if (importedData.Gemini != null)
                    {
                        // These four members are copied as they are; the current key list, key
                        // index, model statuses and last working model are kept.
                        this.Gemini.Model = importedData.Gemini.Model;
                        this.Gemini.ThinkingBudget = importedData.Gemini.ThinkingBudget;
                        this.Gemini.MediaResolution = importedData.Gemini.MediaResolution;
                        this.Gemini.SystemInstruction = importedData.Gemini.SystemInstruction;
                        
                        // Обновляем дополнительные поля, если они определены
                        if (importedData.Gemini.ImageMaxSide > 0)
                            this.Gemini.ImageMaxSide = importedData.Gemini.ImageMaxSide;
                        // The > 0 guards mean an explicit 0 or negative value leaves the current
                        // setting. A value missing from the file is not 0, because OnDeserializing
                        // already set its default, so a file without ImageMaxSide sets it to 1920.
                        if (importedData.Gemini.ImageJpegQuality > 0)
                            this.Gemini.ImageJpegQuality = importedData.Gemini.ImageJpegQuality;
                        if (importedData.Gemini.MaxOutputTokens > 0)
                            this.Gemini.MaxOutputTokens = importedData.Gemini.MaxOutputTokens;
                        if (importedData.Gemini.MaxFallbackModels > 0)
                            this.Gemini.MaxFallbackModels = importedData.Gemini.MaxFallbackModels;
                        if (importedData.Gemini.ContextCharLimit > 0)
                            this.Gemini.ContextCharLimit = importedData.Gemini.ContextCharLimit;
                    }
                    
                    // Обновляем настройки плеера
                    if (importedData.AudioPlayer != null)
                    {
                        // Both dimensions are copied with no range check.
                        this.AudioPlayer.Width = importedData.AudioPlayer.Width;
                        this.AudioPlayer.Height = importedData.AudioPlayer.Height;
                    }
                    
                    // Сохраняем обновлённые данные
                    return this.Save();
                }
            }
            catch (Exception ex)
            {
                // A read or parse failure ends here before any member has been changed.
                System.Diagnostics.Debug.WriteLine($"Ошибка импорта настроек: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Объединить два списка, добавив только новые значения
        /// </summary>
        private void MergeLists(List<string> target, List<string> source)
        {
            // If either list is null, the merge does nothing. Target order is kept, and new items
            // are appended in source order. Empty strings are skipped, and matching is exact,
            // case-sensitive string equality. Example: target [A] and source [A, "", B, B] give
            // [A, B], because by the second B it is already in target.
            if (source == null) return;
            if (target == null) return;
            
            foreach (var item in source)
            {
                if (!string.IsNullOrEmpty(item) && !target.Contains(item))
                {
                    target.Add(item);
                }
            }
        }

        /// <summary>
        /// Добавить значение в список если его там нет
        /// </summary>
        /// <param name="listName">Имя списка (Discipline, Topic, Student, Group, Teacher)</param>
        /// <param name="value">Добавляемое значение</param>
        public bool AddToList(string listName, string value)
        {
            // Null, empty and whitespace-only values are rejected before the list lookup.
            if (string.IsNullOrWhiteSpace(value))
                return false;

            // GetList returns null for an unknown name, so the method returns false.
            var list = GetList(listName);
            if (list == null)
                return false;

            // The duplicate check is exact, so "Math" and "math" are both kept. True only when the
            // value was appended and Save succeeded; an existing value returns false and nothing
            // is saved.
            if (!list.Contains(value))
            {
                list.Add(value);
                return Save();
            }

            return false;
        }

        /// <summary>
        /// Получить список по имени
        /// </summary>
        public List<string> GetList(string listName)
        {
            // Lower-casing makes the name case-insensitive, and the singular and plural forms
            // reach the same live list. A caller that changes the returned list changes this
            // object directly and must call Save itself.
            switch (listName.ToLower())
            {
                case "discipline":
                case "disciplines":
                    return Disciplines;
                case "topic":
                case "topics":
                    return Topics;
                case "student":
                case "students":
                    return Students;
                case "group":
                case "groups":
                    return Groups;
                case "teacher":
                case "teachers":
                    return Teachers;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Получить последний выбранный индекс для указанного поля
        /// </summary>
        public int GetLastSelectedIndex(string fieldName)
        {
            // Only the singular names are recognised here; any other name returns 0, the same
            // value as the default index.
            switch (fieldName.ToLower())
            {
                case "discipline":
                    return LastSelected.Discipline;
                case "topic":
                    return LastSelected.Topic;
                case "student":
                    return LastSelected.Student;
                case "group":
                    return LastSelected.Group;
                case "teacher":
                    return LastSelected.Teacher;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Сохранить последний выбранный индекс для указанного поля
        /// </summary>
        public void SetLastSelectedIndex(string fieldName, int index)
        {
            // An unrecognised name changes nothing, but Save still runs, and its result is
            // discarded.
            switch (fieldName.ToLower())
            {
                case "discipline":
                    LastSelected.Discipline = index;
                    break;
                case "topic":
                    LastSelected.Topic = index;
                    break;
                case "student":
                    LastSelected.Student = index;
                    break;
                case "group":
                    LastSelected.Group = index;
                    break;
                case "teacher":
                    LastSelected.Teacher = index;
                    break;
            }
            Save();
        }
    }

    /// <summary>
    /// Индексы последних выбранных элементов
    /// </summary>
    [DataContract]
    public class LastSelectedIndices
    {
        [DataMember]
        public int Discipline { get; set; }

        [DataMember]
        public int Topic { get; set; }

        [DataMember]
        public int Student { get; set; }

        [DataMember]
        public int Group { get; set; }

        [DataMember]
        public int Teacher { get; set; }

        /// <summary>
        /// All indices start at 0. Deserialization skips this constructor, but int members absent
        /// from the JSON are 0 anyway.
        /// </summary>
        public LastSelectedIndices()
        {
            Discipline = 0;
            Topic = 0;
            Student = 0;
            Group = 0;
            Teacher = 0;
        }
    }

    /// <summary>
    /// Настройки для Gemini API
    /// </summary>
    [DataContract]
    public class GeminiSettings
    {
        /// <summary>
        /// The non-numeric members are not refilled during deserialization, so one that is absent
        /// from the JSON comes back null.
        /// </summary>
        [DataMember]
        public string Model { get; set; }

        [DataMember]
        public int ThinkingBudget { get; set; }

        [DataMember]
        public string MediaResolution { get; set; }

        [DataMember]
        public string SystemInstruction { get; set; }

        /// <summary>
        /// Keyed by model name; ExportSettings drops this state, and ImportSettings keeps the
        /// current one.
        /// </summary>
        [DataMember]
        public Dictionary<string, ModelStatus> ModelStatuses { get; set; }

        /// <summary>
        /// Ordered pool of keys that SwitchToNextApiKey cycles through; CurrentApiKeyIndex points
        /// into it.
        /// </summary>
        [DataMember]
        public List<string> ApiKeys { get; set; }

        [DataMember]
        public int CurrentApiKeyIndex { get; set; }

        [DataMember]
        public string LastWorkingModel { get; set; }

        [DataMember]
        public int ImageMaxSide { get; set; }

        [DataMember]
        public int ImageJpegQuality { get; set; }

        [DataMember]
        public int MaxOutputTokens { get; set; }

        [DataMember]
        public int MaxFallbackModels { get; set; }

        [DataMember]
        public int ContextCharLimit { get; set; }

        // Заполняем умолчания ещё до десериализации, чтобы свойства, отсутствующие
        // в старом JSON, не получили 0 (int по умолчанию).
        [System.Runtime.Serialization.OnDeserializing]
        private void OnDeserializing(System.Runtime.Serialization.StreamingContext ctx)
        {
            ApplyDefaults();
        }

        /// <summary>
        /// Shared by the constructor and OnDeserializing, so both paths start from the same numeric
        /// defaults; values present in the JSON are read afterwards and override them.
        /// </summary>
        private void ApplyDefaults()
        {
            ImageMaxSide = 1920;
            ImageJpegQuality = 90;
            MaxOutputTokens = 512;
            MaxFallbackModels = 3;
            ContextCharLimit = 400;
        }

        public GeminiSettings()
        {
            ApplyDefaults();
            // The non-numeric defaults are set only here, so they apply to newly built objects and
            // not to deserialized ones.
            Model = "gemini-3.1-flash-lite";
            ThinkingBudget = 0;
            MediaResolution = "MEDIA_RESOLUTION_MEDIUM";
            // The prompt asks the model to wrap its description in %CAPTION% and its title in
            // %PICNAME%, and to write %PICNUM% wherever a figure number belongs.
            SystemInstruction = "Ты описываешь изображения на русском языке в формальном стиле, а также даёшь им названия.\n\n" +
                                 "Пример описания:\n" +
                                 "Далее необходимо открыть и запустить ПО, что показано на рисунке %PICNUM% и т.д.\n\n" +
                                 "Пример названия рисунков: Окно вкладки 1\n\n" +
                                 "Описание рисунка должно начинаться на %CAPTION% и заканчиваться на %CAPTION%.\n\n" +
                                 "Название рисунка должно начинаться на %PICNAME% и заканчиваться на %PICNAME%\n\n" +
                                 "Вместо номера рисунка используй %PICNUM% (он будет заменён на реальный номер).\n\n" +
                                 "Объём описания примерно 30 слов.";
            // Fresh empty collections let the helper methods below work on new objects without
            // null checks.
            ModelStatuses = new Dictionary<string, ModelStatus>();
            ApiKeys = new List<string>();
            CurrentApiKeyIndex = 0;
            LastWorkingModel = null;
        }
        
        /// <summary>
        /// Получить активный API ключ
        /// </summary>
        public string GetCurrentApiKey(string legacyKey)
        {
            // Если есть список ключей, возвращаем текущий, иначе вернули старый ключ
            if (ApiKeys == null || ApiKeys.Count == 0)
            {
                // Мигрируем старый ключ в новый формат
                if (!string.IsNullOrEmpty(legacyKey))
                {
                    // The migration changes only memory; it is persisted only when the owning
                    // TitlePageData is saved. Example: with empty ApiKeys and legacyKey "k",
                    // ApiKeys becomes ["k"], the index becomes 0 and "k" is returned; with no keys
                    // and an empty legacyKey, the result is null.
                    ApiKeys = new List<string> { legacyKey };
                    CurrentApiKeyIndex = 0;
                    return legacyKey;
                }
                return null;
            }
            
            // Возвращаем текущий ключ по индексу
            if (CurrentApiKeyIndex >= 0 && CurrentApiKeyIndex < ApiKeys.Count)
            {
                // Example: with keys [k1, k2], index 1 returns k2, while index 5 or -1 falls
                // through to k1 and leaves the index unchanged.
                return ApiKeys[CurrentApiKeyIndex];
            }
            
            // Если индекс выходит за пределы, возвращаем первый ключ
            return ApiKeys.Count > 0 ? ApiKeys[0] : null;
        }
        
        /// <summary>
        /// Переключиться на следующий API ключ
        /// </summary>
        public bool SwitchToNextApiKey()
        {
            if (ApiKeys == null || ApiKeys.Count <= 1)
            {
                return false; // Нет ключей для переключения или только один ключ
            }
            
            // Wraps around. Example: with 3 keys and index 2, (2 + 1) % 3 = 0, so the first key is
            // selected again. With zero or one key, the method returns false and the index is
            // unchanged. Nothing is saved here.
            CurrentApiKeyIndex = (CurrentApiKeyIndex + 1) % ApiKeys.Count;
            return true;
        }
        
        /// <summary>
        /// Сбросить индекса ключей на начальный
        /// </summary>
        public void ResetApiKeyIndex()
        {
            CurrentApiKeyIndex = 0;
        }
        
        /// <summary>
        /// Добавить новый API ключ
        /// </summary>
        public bool AddApiKey(string key)
        {
            // Null, empty and whitespace-only keys are rejected.
            if (string.IsNullOrWhiteSpace(key))
                return false;
                
            if (ApiKeys == null)
                ApiKeys = new List<string>();
                
            // Exact comparison; adding a key leaves CurrentApiKeyIndex unchanged and does not
            // save.
            if (!ApiKeys.Contains(key))
            {
                ApiKeys.Add(key);
                return true; // Ключ добавлен
            }
            
            return false; // Ключ уже существует
        }
        
        /// <summary>
        /// Получить статус модели
        /// </summary>
        public ModelStatusType GetModelStatus(string model)
        {
            // The dictionary is created on demand because deserialization can leave it null.
            if (ModelStatuses == null)
                ModelStatuses = new Dictionary<string, ModelStatus>();
                
            if (ModelStatuses.ContainsKey(model))
                return ModelStatuses[model].Status;
                
            // A model that has never been recorded reports Unknown.
            return ModelStatusType.Unknown;
        }
        
        /// <summary>
        /// Установить статус модели
        /// </summary>
        public void SetModelStatus(string model, ModelStatusType status, string errorMessage = null)
        {
            if (ModelStatuses == null)
                ModelStatuses = new Dictionary<string, ModelStatus>();
                
            // Replaces any earlier entry completely and stamps it with local time, so a previous
            // error message is lost when the new status has none.
            ModelStatuses[model] = new ModelStatus
            {
                Status = status,
                LastError = errorMessage,
                LastUpdated = DateTime.Now
            };
        }
        
        /// <summary>
        /// Сбросить все статусы моделей (перед новой попыткой)
        /// </summary>
        public void ResetModelStatuses()
        {
            // Clearing keeps the dictionary object; a null dictionary stays null, which
            // GetModelStatus accepts.
            if (ModelStatuses != null)
            {
                ModelStatuses.Clear();
            }
        }
        
        /// <summary>
        /// Проверить, является ли модель рабочей
        /// </summary>
        public bool IsModelUsable(string model)
        {
            var status = GetModelStatus(model);
            // Only Broken blocks a model; Unknown and every other status count as usable, so a
            // model never tried is usable.
            return status != ModelStatusType.Broken;
        }
    }
    
    /// <summary>
    /// Статус модели Gemini
    /// </summary>
    [DataContract]
    public class ModelStatus
    {
        [DataMember]
        public ModelStatusType Status { get; set; }
        
        [DataMember]
        public string LastError { get; set; }
        
        /// <summary>
        /// Stored as local time, because both this constructor and SetModelStatus use DateTime.Now.
        /// </summary>
        [DataMember]
        public DateTime LastUpdated { get; set; }
        
        public ModelStatus()
        {
            // Deserialization skips this constructor; SetModelStatus sets all three members
            // explicitly.
            Status = ModelStatusType.Unknown;
            LastError = null;
            LastUpdated = DateTime.Now;
        }
    }

    /// <summary>
    /// Настройки плеера аудиорассказа.
    /// </summary>
    [DataContract]
    public class AudioPlayerSettings
    {
        /// <summary>Ширина плеера (DIP).</summary>
        [DataMember]
        public int Width { get; set; }

        /// <summary>Высота плеера (DIP).</summary>
        [DataMember]
        public int Height { get; set; }

        public AudioPlayerSettings()
        {
            // The default size is 500 by 120; ImportSettings overwrites both values from an
            // imported file.
            Width = 500;
            Height = 120;
        }
    }
}
