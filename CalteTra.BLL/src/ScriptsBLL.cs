/*
 * Manages automation scripts and their voice keyword bindings. Single-script calls mostly pass
 * through to ScriptsDAL. Export turns each script and its bindings into a FullExportModel and
 * writes it to its own JSON file. The file is first written under a temporary name and then moved
 * to a unique final name. Import reads each file strictly, accepting either a full export or one
 * bare script, checks every script and binding, and hands the model to ScriptsDAL.ImportFile. Del
 * removes a script and its bindings inside one transaction scope.
 */
using System;
using System.Collections.Generic;
using System.Text;

using CalteTra.Model;
using CalteTra.Utils;
using CalteTra.DAL;
using System.Linq;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Transactions;

namespace CalteTra.BLL
{
    public class ScriptsBLL
    {
        DataHelper20251029 dataHelper;
        ScriptsDAL mScriptsDAL;
        VoiceScriptsDAL mVoiceScriptsDAL;
        UserInfoBLL mUserInfoBLL;

        public ScriptsBLL(DataHelper20251029 mdataHelper)
        {

            dataHelper = mdataHelper;
            mScriptsDAL = new ScriptsDAL(dataHelper);
            mVoiceScriptsDAL = new VoiceScriptsDAL(dataHelper);
            mUserInfoBLL = new UserInfoBLL(dataHelper);
        }

        public int Insert(ScriptsModel m)
        {
            return mScriptsDAL.Insert(m);
        }

        /// <summary>
        /// 设置任务名，返回规范化后的名称。
        /// </summary>
        public string Rename(int scriptId, string name)
        {
            if (scriptId <= 0)
            {
                throw new ArgumentException("任务ID无效，请刷新列表后重试。", nameof(scriptId));
            }
            // Null becomes empty, and surrounding whitespace is removed before the length is
            // checked, so a name of only spaces has length 0 and is rejected.
            string value = (name ?? "").Trim();
            if (value.Length < 1 || value.Length > 100 || value.Any(char.IsControl))
            {
                throw new ArgumentException("任务名称须为1～100个字符，不能包含换行或控制字符。", nameof(name));
            }
            // Any DAL result other than exactly 1 counts as failure. The message covers both a
            // missing row and a name clash.
            if (mScriptsDAL.Rename(scriptId, value) != 1)
            {
                throw new InvalidOperationException("任务已不存在，或已有同名任务，请刷新列表或使用其它名称。");
            }
            return value;
        }

        /// <summary>
        /// Queues a script to run from a spoken keyword. Returns -1 while an active voice write is
        /// reported, 0 for a blank keyword or no match, and otherwise the SetWaitingRun result.
        /// </summary>
        public int SetWaitRunByVoiceKw(string kw)
        {
            if (mUserInfoBLL.HasActiveVoiceWrite())
            {
                return -1;
            }
            if (string.IsNullOrWhiteSpace(kw))
            {
                return 0;
            }
            int iResult = 0;
            // Voice bindings are searched first; the script's own keyword lookup is used only when
            // no binding matches.
            VoiceScriptsModel mVoiceScriptsModel = mVoiceScriptsDAL.SearchKeyword(kw);
            if (mVoiceScriptsModel != null)
            {
                // If the binding points to a script that no longer exists, the result stays 0 and
                // the keyword fallback is not tried.
                ScriptsModel mScriptsModel = mScriptsDAL.GetModelById(mVoiceScriptsModel.vs_script_id);
                if (mScriptsModel != null)
                {
                    iResult = mScriptsDAL.SetWaitingRun(Convert.ToInt32(mScriptsModel.s_id), "", kw, true);
                }
            }
            else
            {
                ScriptsModel mScriptsModel = mScriptsDAL.GetModelByKw(kw);
                if (mScriptsModel != null)
                {
                    iResult = mScriptsDAL.SetWaitingRun(Convert.ToInt32(mScriptsModel.s_id), "", kw, true);
                }
            }
            return iResult;
        }
        public int SetRunResult(int s_id, string s_result)
        {
            return mScriptsDAL.SetRunResult(s_id, s_result);
        }
        public int Change(ScriptsModel scriptsModel, int s_id)
        {
            return mScriptsDAL.Change(scriptsModel, s_id);
        }
        public ScriptsModel GetModel(string s_name)
        {
            return mScriptsDAL.GetModel(s_name);
        }
        public ScriptsModel GetModelById(int s_id)
        {
            return mScriptsDAL.GetModelById(s_id);
        }
        public ScriptsModel GetWaitRunModel()
        {
            return mScriptsDAL.GetWaitRunModel();
        }
        public JsonDataResponse<ScriptsModel> GetList(ScriptsRequest request)
        {
            JsonDataResponse<ScriptsModel> response = new JsonDataResponse<ScriptsModel>();
            PageInfo pi = new PageInfo();
            // Non-positive paging values fall back to defaults; for example, PageSize 0 and
            // PageIndex -3 become 20 and 1.
            pi.PageSize = request.PageSize <= 0 ? 20 : request.PageSize;
            pi.PageIndex = request.PageIndex <= 0 ? 1 : request.PageIndex;

            pi.OrderByCode = 0;
            List<ScriptsModel> list = mScriptsDAL.GetList(pi);
            response.Data = list;
            response.Status = ApiStatusCode.Status_Success;
            response.Message = "success";
            return response;
        }

        /// <summary>
        /// Builds an export that holds this one script and every voice binding whose script id
        /// matches. s_id is a string and must parse to a positive integer, or an ArgumentException
        /// is thrown.
        /// </summary>
        public FullExportModel CreateScriptExport(ScriptsModel mScriptsModel)
        {
            int id;
            if (mScriptsModel == null || !int.TryParse(mScriptsModel.s_id, out id) || id <= 0)
            {
                throw new ArgumentException("任务ID无效，请刷新后重试。");
            }
            FullExportModel export = new FullExportModel();
            export.Scripts.Add(mScriptsModel);
            export.VoiceBindings.AddRange(mVoiceScriptsDAL.GetList(id));
            return export;
        }

        /// <summary>
        /// Turns a script title into a file name. Control characters and characters invalid in file
        /// names become '_', and the result is trimmed with trailing dots and spaces removed. For
        /// example, "a:b. " becomes "a_b.json", and an empty title falls back to the default name.
        /// </summary>
        public static string GetScriptExportFileName(string title)
        {
            string safe = new string((title ?? "").Select(character =>
                char.IsControl(character) || Path.GetInvalidFileNameChars().Contains(character) ? '_' : character).ToArray()).Trim().TrimEnd('.', ' ');
            if (string.IsNullOrWhiteSpace(safe))
            {
                safe = "未命名脚本";
            }
            // The part before the first dot is compared, case-insensitively, with Windows reserved
            // device names. For example, "con.txt" becomes "_con.txt.json" and "COM3" becomes
            // "_COM3.json".
            string baseName = safe.Split('.')[0];
            if (new[] { "CON", "PRN", "AUX", "NUL" }.Contains(baseName, StringComparer.OrdinalIgnoreCase)
                || (baseName.Length == 4 && (baseName.StartsWith("COM", StringComparison.OrdinalIgnoreCase) || baseName.StartsWith("LPT", StringComparison.OrdinalIgnoreCase)) && baseName[3] >= '1' && baseName[3] <= '9'))
            {
                safe = "_" + safe;
            }
            // Names are cut to 200 characters. A trailing high surrogate is dropped so that a
            // character pair is never split in half.
            if (safe.Length > 200)
            {
                safe = safe.Substring(0, 200);
                if (char.IsHighSurrogate(safe[safe.Length - 1]))
                {
                    safe = safe.Substring(0, safe.Length - 1);
                }
            }
            return safe + ".json";
        }

        /// <summary>
        /// Exports every script to its own file in an existing directory. One script failing is
        /// logged and counted without stopping the rest. Returns the counts of exported and failed
        /// scripts.
        /// </summary>
        public (int Exported, int Failed) ExportScriptsToFolder(string directory, Action<string> writeLog = null)
        {
            directory = Path.GetFullPath(directory);
            if (!Directory.Exists(directory))
            {
                throw new DirectoryNotFoundException("所选导出文件夹不存在。");
            }
            List<ScriptsModel> scripts = mScriptsDAL.GetList();
            int success = 0;
            int failure = 0;
            foreach (ScriptsModel script in scripts)
            {
                try
                {
                    // The export model is serialized as indented JSON; WriteIndependentExport
                    // returns the file name actually used.
                    string json = JsonConvert.SerializeObject(CreateScriptExport(script), Formatting.Indented);
                    string fileName = WriteIndependentExport(directory, GetScriptExportFileName(script.s_name), json, writeLog);
                    success++;
                    if (writeLog != null)
                    {
                        writeLog("[导出成功] " + fileName);
                    }
                }
                catch (Exception ex)
                {
                    failure++;
                    if (writeLog != null)
                    {
                        writeLog("[导出失败] " + script.s_name + "：" + ex.Message);
                    }
                }
            }
            return (success, failure);
        }

        /// <summary>
        /// Writes json to a new temporary file in the target directory, then moves it to the first
        /// free name. Returns that name without its directory.
        /// </summary>
        private static string WriteIndependentExport(string directory, string fileName, string json, Action<string> writeLog)
        {
            // A GUID-based name with FileMode.CreateNew never overwrites an existing file.
            string temporaryPath = Path.Combine(directory, ".obsarix-" + Guid.NewGuid().ToString("N") + ".tmp");
            bool created = false;
            try
            {
                using (FileStream stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    created = true;
                    // UTF8Encoding(false) writes UTF-8 without a byte order mark.
                    using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)))
                    {
                        writer.Write(json);
                    }
                }

                string baseName = Path.GetFileNameWithoutExtension(fileName);
                // Attempt 1 uses fileName; later attempts use "name (2).json", "name (3).json" and
                // so on. After 10000 taken names an IOException is thrown.
                for (int sequence = 1; sequence <= 10000; sequence++)
                {
                    string candidate = sequence == 1 ? fileName : baseName + " (" + sequence.ToString() + ").json";
                    string targetPath = Path.Combine(directory, candidate);
                    try
                    {
                        // File.Move does not overwrite. An IOException is retried with the next
                        // name only when the target path already exists; other IO errors propagate
                        // to the caller.
                        File.Move(temporaryPath, targetPath);
                        return candidate;
                    }
                    catch (IOException) when (File.Exists(targetPath) || Directory.Exists(targetPath))
                    {
                        continue;
                    }
                }
                throw new IOException("同名文件过多，请更换导出文件夹。");
            }
            finally
            {
                // After a successful move the temporary path no longer exists, so this only
                // removes a file left behind by a failed write or move. A cleanup failure is
                // logged rather than thrown.
                if (created && File.Exists(temporaryPath))
                {
                    try
                    {
                        File.Delete(temporaryPath);
                    }
                    catch (Exception cleanupException) when (cleanupException is IOException || cleanupException is UnauthorizedAccessException)
                    {
                        if (writeLog != null)
                        {
                            writeLog("[提示] 临时文件清理失败，请手动检查：" + temporaryPath);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Imports each distinct path once. A file that fails to read, validate or import is logged
        /// and counted, and the loop moves on. Returns totals for created scripts, skipped
        /// duplicates, voice bindings and failed files.
        /// </summary>
        public (int Success, int DuplicateSkipped, int VoiceBindings, int Failed) ImportScriptFiles(IEnumerable<string> fileNames, Action<string> writeLog = null)
        {
            int created = 0;
            int skipped = 0;
            int bindings = 0;
            int failures = 0;
            // Paths are de-duplicated case-insensitively, so "A.json" and "a.json" are processed
            // once.
            foreach (string fileName in fileNames.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    FullExportModel model = ReadScriptImport(fileName);
                    (int Created, int Skipped, int VoiceBindings) result = mScriptsDAL.ImportFile(model);
                    created += result.Created;
                    skipped += result.Skipped;
                    bindings += result.VoiceBindings;
                    if (writeLog != null)
                    {
                        writeLog($"[文件处理完成] {Path.GetFileName(fileName)}：导入{result.Created}，重复跳过{result.Skipped}，语音{result.VoiceBindings}。");
                    }
                }
                catch (Exception ex)
                {
                    failures++;
                    if (writeLog != null)
                    {
                        writeLog("[导入失败] " + Path.GetFileName(fileName) + "：" + ex.Message);
                    }
                }
            }
            return (created, skipped, bindings, failures);
        }

        /// <summary>
        /// Reads and validates one import file. Format problems come back as InvalidDataException
        /// with a user-facing message; file IO errors propagate unchanged.
        /// </summary>
        private static FullExportModel ReadScriptImport(string fileName)
        {
            // MaxDepth limits nesting, DateParseHandling.None keeps date-like strings as plain
            // strings, and CheckAdditionalContent rejects text after the JSON value.
            JsonSerializerSettings settings = new JsonSerializerSettings
            {
                // 显式禁用多态类型解析，只能按本程序的数据模型反序列化。
                TypeNameHandling = TypeNameHandling.None,
                MaxDepth = 64,
                DateParseHandling = DateParseHandling.None,
                CheckAdditionalContent = true
            };
            FullExportModel model;
            try
            {
                // Strict UTF-8 decoding throws DecoderFallbackException on invalid bytes, which is
                // mapped to the encoding message below.
                string text = File.ReadAllText(fileName, new UTF8Encoding(false, throwOnInvalidBytes: true));
                JObject document = JsonConvert.DeserializeObject<JObject>(text, settings) ?? throw new InvalidDataException("文件内容为空。");
                JToken fullScripts;
                // A top-level "Scripts" key in any case marks a full export. Without it, the whole
                // object is read as one ScriptsModel.
                if (document.TryGetValue("Scripts", StringComparison.OrdinalIgnoreCase, out fullScripts))
                {
                    model = document.ToObject<FullExportModel>(JsonSerializer.Create(settings));
                }
                else
                {
                    model = new FullExportModel();
                    model.Scripts.Add(document.ToObject<ScriptsModel>(JsonSerializer.Create(settings)));
                }
                if (model?.Scripts == null || model.Scripts.Count == 0)
                {
                    throw new InvalidDataException("文件不包含有效任务。");
                }
                if (model.VoiceBindings == null)
                {
                    model.VoiceBindings = new List<VoiceScriptsModel>();
                }
                HashSet<int> scriptIds = new HashSet<int>();
                foreach (ScriptsModel script in model.Scripts)
                {
                    if (script == null)
                    {
                        throw new InvalidDataException("文件包含空任务。");
                    }
                    string title = (script.s_name ?? "").Trim();
                    if (title.Length < 1 || title.Length > 100 || title.Any(char.IsControl))
                    {
                        throw new InvalidDataException("任务标题须为1～100个字符，不能包含换行或控制字符。");
                    }
                    // s_script must itself be JSON text for an array. An object there throws
                    // JsonException, and the literal null yields null, so both are rejected.
                    if (string.IsNullOrWhiteSpace(script.s_script) || JsonConvert.DeserializeObject<JArray>(script.s_script, settings) == null)
                    {
                        throw new InvalidDataException("任务没有有效的步骤数组。");
                    }
                    // The trimmed title replaces the stored one, so an imported name keeps no
                    // surrounding whitespace.
                    script.s_name = title;
                    // Script ids are required and must be unique only when the file has voice
                    // bindings, because the bindings refer to scripts by these ids.
                    if (model.VoiceBindings.Count > 0)
                    {
                        int id;
                        if (!int.TryParse(script.s_id, out id) || id <= 0 || !scriptIds.Add(id))
                        {
                            throw new InvalidDataException("文件中的任务ID缺失或重复，无法准确恢复语音绑定。");
                        }
                    }
                }
                // Every binding must be non-null and point to a script id from this file. With no
                // bindings, this check has nothing to test and passes.
                if (model.VoiceBindings.Any(item => item == null || !scriptIds.Contains(item.vs_script_id)))
                {
                    throw new InvalidDataException("文件包含没有对应任务的语音绑定。");
                }
            }
            catch (JsonException)
            {
                // Any Json.NET parse or conversion error, including a non-array s_script, is
                // reported as this one message.
                throw new InvalidDataException("文件不是有效的脚本JSON，请检查文件格式及步骤内容。");
            }
            catch (DecoderFallbackException)
            {
                throw new InvalidDataException("脚本文件编码无效，请保存为UTF-8 JSON后重试。");
            }
            return model;
        }
        public int DelDefaultScript()
        {
            return mScriptsDAL.DelDefaultScript();
        }
        /// <summary>
        /// Deletes a script and then its voice bindings. On a failed delete the status and message
        /// say so; otherwise they report success.
        /// </summary>
        public JsonBaseResponse Del(int s_id)
        {
            JsonBaseResponse m_JsonBaseResponse = new JsonBaseResponse();

            int iResult = 1;
            TransactionOptions options = new TransactionOptions
            {
                IsolationLevel = IsolationLevel.ReadCommitted,
                Timeout = TimeSpan.FromSeconds(30)
            };
            // The script row and its voice bindings are deleted in one scope. Complete is called
            // only when the script delete reports rows; a script may have no voice bindings. A
            // failure leaves the scope uncompleted, so disposing it rolls back the enlisted work.
            using (TransactionScope ts = new TransactionScope(TransactionScopeOption.Required, options))
            {

                iResult = mScriptsDAL.Del(s_id);
                if (iResult == 0)
                {
                    m_JsonBaseResponse.Status = ApiStatusCode.Status_Err;
                    m_JsonBaseResponse.Message = "删除失败";
                }
                else
                {
                    // A negative result from the binding delete counts as failure. That makes
                    // iResult 0, so the scope is not completed and the script delete is rolled
                    // back.
                    if (mVoiceScriptsDAL.DelByScriptId(s_id) < 0)
                    {
                        iResult = 0;
                        m_JsonBaseResponse.Status = ApiStatusCode.Status_Err;
                        m_JsonBaseResponse.Message = "删除关联语音记录失败";
                    }
                }
                if (iResult > 0)
                {
                    ts.Complete();
                    m_JsonBaseResponse.Status = ApiStatusCode.Status_Success;
                    m_JsonBaseResponse.Message = "删除成功";
                }
            }
            return m_JsonBaseResponse;
        }
    }


}
