/*
 * Keeps a game install under Root in step with a release manifest from an HTTPS base URL, and can
 * also replace the launcher's own exe. Run first finishes any replacement left half-done in a
 * journal, then gets latest.json if needed. It hashes each file on disk and stages what is missing
 * in the update folder, named by hash. Staged content comes from matching bytes already on disk,
 * from block sync against the previous file, or from a resumable download. Only when every file is
 * staged does it check for locked files, write the journal and let Apply rename files into place.
 * Apply saves installed.json before the journal is deleted, so a run stopped between any two steps
 * is finished by Recover on the next start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Dralarel.Sync;

namespace VoxelFPS.Launcher {

    /// <summary>
    /// One instance holds the paths, tuning fields, HTTP client and counters. Run and Recover drive
    /// it; the other public members serve the launcher's self-update.
    /// </summary>
    public sealed class Updater
    {
        public readonly string Root;          // папка лаунчера (там его exe и папка данных)
        public readonly string BaseUrl;       // адрес обновлений (со слэшем на конце)
        /// <summary>
        /// Compared with the Platform stored in installed.json and used to pick this system's build
        /// out of the manifest, so state written for another platform is ignored.
        /// </summary>
        public readonly string Platform;      // «windows»

        public string GameDir { get { return Path.Combine(Root, "game"); } }                   // root\game — установленная игра
        public string UpdateDir { get { return Path.Combine(Root, "update"); } }               // root\update — скачанное и подготовленное обновление
        public string StatePath { get { return Path.Combine(Root, "installed.json"); } }       // root\installed.json
        public string JournalPath { get { return Path.Combine(UpdateDir, "apply.json"); } }    // root\update\apply.json — замена в процессе

        /// <summary>
        /// Apply parks replaced and removed game files here. A file already present under the same
        /// relative path tells a later pass that the original was set aside earlier. CleanUpdateDir
        /// deletes the folder only once the journal is gone.
        /// </summary>
        private string OldDir { get { return Path.Combine(UpdateDir, "old"); } }

        // --- ход ---
        // Редиректы — разрешены; распаковки нет: байты считаются и сверяются такими, как пришли
        private readonly HttpClient http = new HttpClient(new HttpClientHandler {
            AllowAutoRedirect = true, AutomaticDecompression = DecompressionMethods.None
        }) { Timeout = Timeout.InfiniteTimeSpan };
        // Рабочие потоки качают параллельно, поэтому счётчик — через Interlocked:
        // сокращённое присваивание поля (+=) — не одна машинная инструкция, гонка порвёт цифру
        public long BytesDownloaded { get { return Interlocked.Read(ref bytesDownloaded); }
            // Range, which runs on worker threads, adds to the field with Interlocked.Add
            // directly. The property's += in Download and GetSmall is a separate read and
            // exchange, and those two methods are called from the calling thread.
            private set { Interlocked.Exchange(ref bytesDownloaded, value); } }
        private long bytesDownloaded;
        /// <summary>
        /// Optional sink for diagnostic lines; Say does nothing while it is null.
        /// </summary>
        public Action<string> Log;
        /// <summary>
        /// Counts files Apply put in place by renaming a removed file; the class never resets it,
        /// so it accumulates across runs on the same instance.
        /// </summary>
        public int Moved { get; private set; }
        /// <summary>
        /// Counts staged files made by copying identical bytes already on disk instead of
        /// downloading them; never reset by the class.
        /// </summary>
        public int Copied { get; private set; }

        // Сеть крутит Retries раз с тем же адресом: оборванная по ходу загрузка начинается не
        // сначала, а с байта, докуда дошло (Range + .part). StallSeconds — сколько ждать, пока совсем нет данных.
        public int StallSeconds = 30;
        /// <summary>
        /// ConnectSeconds + StallSeconds is the cancellation timeout each request gets until its
        /// response headers arrive. With the defaults that is 45 seconds.
        /// </summary>
        public int ConnectSeconds = 15;     // установка соединения и ответ на запрос
        /// <summary>
        /// Loops run attempts 0 through Retries, so the default 3 means up to four tries of one
        /// file or one block range.
        /// </summary>
        public int Retries = 3;
        public int RetryDelayMs = 1500;
        // Тестовый испытатель отказов диска: после стольких операций при замене имитировать
        // вырубание электричества (SimulatedPowerLossException). -1 — не имитировать.
        public int TestFailAfterApplyOps = -1;
        // Кусочная передача обновлений: из сети идут только куски, которых нет у игрока
        public bool SyncBlocks = true;
        /// <summary>
        /// Passed to BlockSync.Plan as the cap on the number of ranges it plans for one file.
        /// </summary>
        public int MaxSyncRequests = 2000;      // предел числа запросов на кусочную передачу одного файла
        /// <summary>
        /// Upper bound on worker threads in DownloadRuns; fewer are started when there are fewer
        /// ranges to fetch.
        /// </summary>
        public int SyncConnections = 4;          // параллельных соединений во время кусочной передачи

        // Адрес обновлений — только https; http допускается лишь для loopback (проверки на этом компьютере)
        public Updater(string root, string baseUrl, string platform)
        {
            // Normalised once, so every derived path (game, update, installed.json, journal) is
            // absolute.
            Root = Path.GetFullPath(root);
            Platform = platform;
            if (!baseUrl.EndsWith("/")) baseUrl += "/";
            Uri u;
            if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out u))
                throw new ArgumentException("адрес обновлений «" + baseUrl + "» — не адрес");
            // Any scheme other than https fails, except http whose host Uri reports as loopback.
            if (u.Scheme != "https" && !(u.Scheme == "http" && u.IsLoopback))
                throw new ArgumentException("адрес обновлений — только https " +
                    "(http — только для проверок на этом компьютере)");
            BaseUrl = baseUrl;
            // Set on the shared client, so every request this class sends carries it.
            http.DefaultRequestHeaders.UserAgent.ParseAdd("VoxelFPS-Launcher/3");
        }

        private void Say(string s) { if (Log != null) Log(s); }

        // Во что играть. Смесь без обновления ничего не принимает.
        public InstalledState Installed()
        {
            // A journal on disk means the game folder may hold a mix of old and new files.
            // Returning null keeps anything from being launched until Recover has finished the
            // replacement.
            if (File.Exists(JournalPath)) return null;
            InstalledState s = InstalledState.Load(StatePath);
            // The state must exist, be for this platform and name an exe; otherwise there is
            // nothing playable.
            if (s == null || s.Platform != Platform || string.IsNullOrEmpty(s.Exe)) return null;
            // The exe must also exist under GameDir. Any exception from SafePath.Combine counts as
            // not installed rather than propagating.
            try { return File.Exists(SafePath.Combine(GameDir, s.Exe)) ? s : null; }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Full path of the playable exe, or null for every case in which Installed returns null.
        /// </summary>
        public string InstalledExe()
        {
            InstalledState s = Installed();
            return s == null ? null : SafePath.Combine(GameDir, s.Exe);
        }

        // Выпуск с сервера (latest.json).
        public Manifest FetchManifest(out string why)
        {
            // why stays null only on success; every failure returns null with a reason for the
            // caller.
            why = null;
            string text;
            try
            {
                // One token covers both sending and reading the body, so a slow response is cut
                // off after ConnectSeconds + StallSeconds.
                using (CancellationTokenSource cts = new CancellationTokenSource(
                    TimeSpan.FromSeconds(ConnectSeconds + StallSeconds)))
                using (HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get,
                    BaseUrl + "latest.json?t=" + DateTime.UtcNow.Ticks.ToString(
                        System.Globalization.CultureInfo.InvariantCulture)))
                {
                    // Иначе промежуточный кэш может отдать прежний выпуск вместо свежего.
                    req.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
                    // Blocks on the async call; faults surface as AggregateException or the inner
                    // exception and are turned into text by Short.
                    using (HttpResponseMessage resp = http.SendAsync(req, cts.Token).GetAwaiter().GetResult())
                    {
                        if (!resp.IsSuccessStatusCode)
                        {
                            why = "сервер обновлений ответил " + ((int)resp.StatusCode);
                            return null;
                        }
                        // The limit below is checked only after the whole body has been read; 32
                        // << 20 is 33,554,432 bytes.
                        byte[] body = resp.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                        // выпуск — килобайты; предел, чтобы испорченный ответ не раздул память
                        if (body.Length > 32 << 20) { why = "latest.json больше 32 МБ"; return null; }
                        // A strict UTF-8 decoder without BOM emission: invalid bytes throw, and
                        // the outer catch reports that with the connection-failure message.
                        text = new UTF8Encoding(false, true).GetString(body);
                    }
                }
            }
            catch (Exception e) { why = "нет связи с сервером обновлений (" + Short(e) + ")"; return null; }
            // A leading BOM character is removed before parsing; only FormatException from
            // Manifest.Parse is turned into a reason here.
            try { return Manifest.Parse(text.TrimStart('\uFEFF')); }
            catch (FormatException e) { why = "выпуск на сервере испорчен: " + e.Message; return null; }
        }

        // Проверить и, если есть, доставить. Ничего не бросает: любой отказ сети или диска идёт
        // в Result, и вызывающий показывает игроку одну строку и кнопку играть в старое
        public UpdateResult Run(IUpdateView view, Manifest manifest)
        {
            // The overload without fetchError makes Run request the manifest itself when manifest
            // is null.
            return Run(view, manifest, null);
        }

        // fetchError — почему выпуск не удалось получить раньше; без выпуска и без ошибки он скачивается здесь.
        public UpdateResult Run(IUpdateView view, Manifest manifest, string fetchError)
        {
            UpdateResult r = new UpdateResult();
            // A snapshot of the cumulative counter, so Done reports only the bytes fetched by this
            // call.
            long before = BytesDownloaded;
            try
            {
                Directory.CreateDirectory(Root);
                // Runs before any new download, so a half-applied update from an earlier crash is
                // completed or reported first; its message only goes to the log.
                string healed = Recover(view);      // сначала довести прерванную замену
                if (healed != null) Say(healed);
                // A fetch failure already known to the caller ends the run as Offline without a
                // second request.
                if (manifest == null && fetchError != null)
                    return Done(r, UpdateOutcome.Offline, fetchError, before);
                if (manifest == null) { view.Status("Проверяю обновления…");
                    string why; manifest = FetchManifest(out why);
                    // FetchManifest's reason becomes the Offline message shown to the player.
                    if (manifest == null) return Done(r, UpdateOutcome.Offline, why, before);
                }
                r.Manifest = manifest;
                // The manifest can carry builds for several platforms; a missing build for this
                // one is a failure, not an offline state.
                PlatformBuild build = manifest.For(Platform);
                if (build == null)
                    return Done(r, UpdateOutcome.Failed,
                        "в выпуске " + manifest.Version + " нет сборки для этой системы (" + Platform + ")", before);
                // Update does the sync, staging and replacement; all its exits go through Done.
                return Update(view, manifest, build, r, before);
            }
            catch (SimulatedPowerLossException) { throw; }
            catch (Exception e) { Say("ошибка: " + e); return Done(r, UpdateOutcome.Failed, Short(e), before); }
        }

        /// <summary>
        /// Every outcome is finished here, so the result always carries the byte count and a fresh
        /// check of whether the game can be started.
        /// </summary>
        private UpdateResult Done(UpdateResult r, UpdateOutcome o, string msg, long before)
        {
            r.Outcome = o; r.Message = msg ?? "";
            r.Downloaded = BytesDownloaded - before;
            // Recomputed rather than carried over: after a failed Apply the journal remains,
            // InstalledExe returns null and CanPlay becomes false.
            r.GameExe = InstalledExe(); r.CanPlay = r.GameExe != null;
            Say(o + (msg == null ? "" : ": " + msg) + (r.Downloaded > 0 ? " (скачано " + r.Downloaded + " Б)" : ""));
            return r;
        }

        /// <summary>
        /// Works in phases: classify files, plan moves and copies, download into staging, check
        /// locks, write the journal, apply. Nothing under GameDir changes before the journal write.
        /// </summary>
        private UpdateResult Update(IUpdateView view, Manifest m, PlatformBuild build, UpdateResult r, long before)
        {
            view.Status("Сверяю файлы игры…");
            // Prior state only serves as a hash cache and a list of files to remove; state from
            // another platform is dropped.
            InstalledState old = InstalledState.Load(StatePath);
            if (old != null && old.Platform != Platform) old = null;
            // New state for the target release; entries are added as files are confirmed, and
            // Apply fills in the rest.
            InstalledState state = new InstalledState {
                Build = m.Build, Version = m.Version, Protocol = m.Protocol, Platform = Platform, Exe = build.Exe
            };

            // что уже стоит с нужным хэшем — остаётся; остальное — к замене. have: хэш → файл на диске
            Dictionary<string, string> have = new Dictionary<string, string>(StringComparer.Ordinal);
            List<ManifestFile> toGet = new List<ManifestFile>();
            // have maps a hash to the first file on disk found with it, so identical content
            // elsewhere can serve as a copy or move source. Files already matching are recorded in
            // the new state; the rest go to toGet.
            foreach (ManifestFile f in build.Files)
            {
                // Cancelling here is cheap: only hashing has been done so far.
                if (view.Cancelled) return Done(r, UpdateOutcome.Cancelled, "отменено", before);
                string full = SafePath.Combine(GameDir, f.Path);
                string sum = Current(full, f.Path, old);
                if (sum != null && !have.ContainsKey(sum)) have[sum] = full;
                // A missing file gives a null hash, which never equals the manifest hash, so it
                // lands in toGet.
                if (sum == f.Sha256) state.Files[f.Path] = Entry(f.Path, sum, full);
                else toGet.Add(f);
            }

            // файлы прежней версии, которых в выпуске больше нет, — убрать
            List<string> remove = new List<string>();
            // Removal candidates are paths listed in the old state, absent from this build and
            // still on disk. Files the launcher never recorded are never touched.
            if (old != null)
                foreach (string rel in old.Files.Keys)
                {
                    if (build.Find(rel) != null) continue;
                    string full = SafePath.Combine(GameDir, rel);
                    if (!File.Exists(full)) continue;
                    remove.Add(rel);
                    // Hashes of files to be removed also go into have, so a file renamed between
                    // releases can be reused instead of downloaded.
                    string sum = Current(full, rel, old);
                    if (sum != null && !have.ContainsKey(sum)) have[sum] = full;
                }

            // Nothing to replace or remove. Saving rewrites installed.json with current sizes and
            // mtimes so the next Current call can skip rehashing.
            if (toGet.Count == 0 && remove.Count == 0)
            {
                // всё на месте: записать состояние и прибрать остатки прошлых обновлений
                state.Save(StatePath);
                CleanUpdateDir();
                return Done(r, UpdateOutcome.UpToDate, "стоит последняя версия " + m.Version, before);
            }

            // Created only when there is work, so an up-to-date install leaves no empty update
            // folder behind.
            Directory.CreateDirectory(UpdateDir);

            // Перенос на месте: нужные байты уже лежат в убираемом файле — его можно просто переименовать.
            // Только когда такой хэш нужен одному файлу и он ещё не подготовлен в update.
            Dictionary<string, string> spare = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // spare is keyed by full path, the same form stored as values in have, so the lookup
            // below can tell whether a source is a file being removed.
            foreach (string rel in remove) spare[SafePath.Combine(GameDir, rel)] = rel;
            Dictionary<string, int> want = new Dictionary<string, int>(StringComparer.Ordinal);
            // Counts how many target paths need each hash. Example: two new paths with one hash
            // give 2, and neither can be served by a rename, because a rename satisfies only one
            // destination.
            foreach (ManifestFile f in toGet) want[f.Sha256] = (want.ContainsKey(f.Sha256) ? want[f.Sha256] : 0) + 1;
            Dictionary<string, string> move = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (ManifestFile f in toGet)
            {
                string src;
                // A move is planned only when one path needs the hash, a removed file holds it,
                // and no staged copy exists yet (a staged copy is already paid for).
                if (want[f.Sha256] != 1 || !have.TryGetValue(f.Sha256, out src)
                    || !spare.ContainsKey(src) || File.Exists(Staged(f.Sha256))) continue;
                // Maps the new path to the relative path of the removed file that will be renamed
                // onto it in Apply.
                move[f.Path] = spare[src];
            }

            // Что нужно подготовить в update: по одному разу на каждый хэш
            List<ManifestFile> need = new List<ManifestFile>();
            // bySha keeps one entry per hash: one staged file can feed several target paths.
            HashSet<string> bySha = new HashSet<string>(StringComparer.Ordinal);
            foreach (ManifestFile f in toGet)
                if (!move.ContainsKey(f.Path) && bySha.Add(f.Sha256)) need.Add(f);

            // Уже подготовленное и проверенное — пропустить; такие же байты на диске под другим именем — копией;
            // остальное — качать.
            List<ManifestFile> yet = new List<ManifestFile>();
            // Resolves each needed hash to a staged file: keep a verified one, copy identical
            // local bytes, or leave it in yet for the network.
            foreach (ManifestFile f in need)
            {
                string staged = Staged(f.Sha256);
                if (File.Exists(staged))
                {
                    // An existing staged file is reused only if both its length and its hash
                    // match; anything else is deleted and rebuilt.
                    if (new FileInfo(staged).Length == f.Size && Hash.File(staged) == f.Sha256) continue;
                    Disk.Delete(staged);
                }
                string from;
                if (have.TryGetValue(f.Sha256, out from))
                {
                    // The copy goes to .part first, so a name without .part in the update folder
                    // only ever holds verified content. The source stays intact because it may
                    // itself be replaced later.
                    File.Copy(from, staged + ".part", true);
                    if (Hash.File(staged + ".part") == f.Sha256)
                    {
                        Disk.Move(staged + ".part", staged);
                        Copied++;
                        continue;
                    }
                    // The local bytes did not hash as expected (changed since they were hashed);
                    // the file falls through to download.
                    Disk.Delete(staged + ".part");
                }
                yet.Add(f);
            }

            // Крупные файлы, у которых есть прежняя версия и нет начатой докачки, — пробуем кусками
            Dictionary<string, SyncPlan> plans = new Dictionary<string, SyncPlan>(StringComparer.Ordinal);
            // Picks files worth block syncing. Sync rewrites .part from scratch, so a file with a
            // partial download keeps resuming instead.
            foreach (ManifestFile f in yet)
            {
                // 16L * 1024 * 1024 is 16,777,216 bytes; smaller files are always fetched whole.
                if (!SyncBlocks || f.Size < 16L * 1024 * 1024
                    || PartLength(Staged(f.Sha256) + ".part") > 0) continue;
                if (view.Cancelled) return Done(r, UpdateOutcome.Cancelled, "отменено — докачается при следующем запуске", before);
                string why;
                // Downloads the signature and scans the old file; for large files this may take a
                // while, hence the cancellation checks around it.
                SyncPlan plan = PlanSync(f, view, out why);
                if (plan != null) plans[f.Sha256] = plan;
                else if (why == "cancelled") return Done(r, UpdateOutcome.Cancelled, "отменено — докачается при следующем запуске", before);
                else Say("кусками не вышло (" + why + ") — " + f.Path + " целиком");
            }

            long total = 0;
            // Planned files count only the bytes to fetch. Example: a 100 MB file reusing 70 MB
            // adds 30 MB to total.
            foreach (ManifestFile f in yet) total += plans.ContainsKey(f.Sha256) ? plans[f.Sha256].Need : f.Size;
            long done = 0;
            // Bytes already in a .part from an earlier run count as done at the start. Synced
            // files are skipped because Sync recreates their .part.
            foreach (ManifestFile f in yet)
            {
                string part = Staged(f.Sha256) + ".part";
                if (!plans.ContainsKey(f.Sha256) && File.Exists(part))
                    done += Math.Min(new FileInfo(part).Length, f.Size);   // доехало с прошлого раза
            }
            Say("выпуск " + m.Build + ": заменить " + toGet.Count + " файл(ов) (переносом на месте — "
                + move.Count + "), убрать " + remove.Count + ", скачать " + yet.Count + " (" + total + " Б, из них уже докачано " + done + ")");
            // The first progress report already includes resumed bytes, so the bar does not start
            // from zero after a restart.
            view.Progress(done, total);

            // --- скачивание: всё — в staging update\<sha>, игра ещё не тронута ---
            foreach (ManifestFile f in yet)
            {
                // Every exit from this loop leaves GameDir untouched; finished staged files and
                // partial .part files stay for the next run.
                if (view.Cancelled) return Done(r, UpdateOutcome.Cancelled, "отменено — докачается при следующем запуске", before);
                view.Status("Скачиваю обновление " + m.Version + "…");
                SyncPlan plan; plans.TryGetValue(f.Sha256, out plan);
                // Fetch may grow total when a block sync falls back to a whole download, hence the
                // ref.
                string err = Fetch(f, plan, view, ref done, ref total);
                // "refused" means two downloads in a row had the wrong size or hash, so further
                // tries are not made.
                if (err == "refused")
                    return Done(r, UpdateOutcome.Refused,
                        "файл «" + f.Path + "» с сервера не совпадает с выпуском (повреждён или подменён) — обновление отменено, игра не тронута", before);
                if (err == "cancelled")
                    return Done(r, UpdateOutcome.Cancelled, "отменено — докачается при следующем запуске", before);
                if (err != null)
                    return Done(r, UpdateOutcome.Offline, "скачивание прервалось: " + err + " — игра не тронута, докачается при следующем запуске", before);
            }

            // --- замена: старые файлы — в update\old, новые — по местам; чужое не трогаем ---
            foreach (ManifestFile f in toGet)
                if (Locked(SafePath.Combine(GameDir, f.Path)))
                    return Done(r, UpdateOutcome.Busy, "игра запущена — закрой её, обновление поставится", before);
            // All files are checked for locks before the journal is written. When the game is
            // running, the run stops as Busy with everything staged, and the next run skips
            // straight past the downloads.
            foreach (string rel in remove)
                if (Locked(SafePath.Combine(GameDir, rel)))
                    return Done(r, UpdateOutcome.Busy, "игра запущена — закрой её, обновление поставится", before);

            view.Status("Ставлю обновление " + m.Version + "…");
            // The journal records everything Apply needs without the network: the full release,
            // paths to replace, paths to delete and planned renames.
            Journal journal = new Journal {
                Build = m.Build, Version = m.Version, Protocol = m.Protocol, Platform = Platform, Exe = build.Exe
            };
            // The whole file list, not just the changed files, so Apply can check afterwards that
            // every release file exists.
            journal.Files.AddRange(build.Files);
            foreach (ManifestFile f in toGet) journal.Replace.Add(f.Path);
            journal.Delete.AddRange(remove);
            foreach (KeyValuePair<string, string> mv in move) journal.Moves[mv.Key] = mv.Value;
            // From this write on, Installed reports nothing playable until Apply deletes the
            // journal, and Recover can redo the replacement after a crash.
            Disk.WriteAtomic(JournalPath, journal.ToJson());

            // The state passed in already holds entries for unchanged files; Apply adds the newly
            // placed ones.
            string fail = Apply(journal, state);
            if (fail != null) return Done(r, UpdateOutcome.Failed, fail, before);
            return Done(r, UpdateOutcome.Updated, "поставлена версия " + m.Version, before);
        }

        // План кусочной передачи одного файла
        private sealed class SyncPlan
        {
            /// <summary>
            /// The current file at the same path in GameDir, opened again by Sync to copy matching
            /// blocks.
            /// </summary>
            public string Old;                      // прежняя версия файла, из которой берутся совпавшие куски
            public List<BlockSync.Run> Runs;
            /// <summary>
            /// Bytes to fetch over the network; total progress is based on this instead of the full
            /// size.
            /// </summary>
            public long Need;                       // сколько байт качать из сети
        }

        // sha256 файла на диске: размер и время записи те же, что при прошлой сверке, — берётся
        // из installed.json, иначе считается заново.
        private string Current(string full, string rel, InstalledState old)
        {
            // Returns null for a missing file, which callers read as not matching any hash.
            FileInfo fi = new FileInfo(full);
            if (!fi.Exists) return null;
            InstalledState.Entry e;
            // The stored hash is trusted only when both size and last-write ticks equal those in
            // installed.json; any change to either forces a full rehash.
            if (old != null && old.Files.TryGetValue(rel, out e)
                && e.Size == fi.Length && e.Mtime == fi.LastWriteTimeUtc.Ticks) return e.Sha256;
            return Hash.File(full);
        }

        /// <summary>
        /// Size and mtime are read now, after the file is in place, so the next Current call hits
        /// the cache instead of hashing.
        /// </summary>
        private static InstalledState.Entry Entry(string rel, string sha, string full)
        {
            FileInfo fi = new FileInfo(full);
            return new InstalledState.Entry { Path = rel, Sha256 = sha, Size = fi.Length, Mtime = fi.LastWriteTimeUtc.Ticks };
        }

        /// <summary>
        /// Staged files are named by content hash, so paths with identical content share one staged
        /// file.
        /// </summary>
        private string Staged(string sha) { return Path.Combine(UpdateDir, sha); }

        // Файл занят другим процессом (например, запущенной игрой)
        private static bool Locked(string path)
        {
            // A missing file is not locked; this lets new files pass the check.
            if (!File.Exists(path)) return false;
            // An exclusive read-write open fails while another process holds the file; both IO and
            // permission errors are read as locked.
            try { using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } return false; }
            catch (IOException) { return true; }
            catch (UnauthorizedAccessException) { return true; }
        }

        // Довезти файл до update\<sha>. Оборванное докачивается, повторы — до Retries.
        // plan — кусочная передача: сначала её, а если не вышло — целиком.
        private string Fetch(ManifestFile f, SyncPlan plan, IUpdateView view, ref long done, ref long total)
        {
            // The staged name is written only through Disk.Move from .part after a hash check,
            // here or in Sync.
            string dest = Staged(f.Sha256);
            string part = dest + ".part";
            if (plan != null)
            {
                // A block sync comes first; success or cancel ends here, and any other error falls
                // back to a whole download.
                string err = Sync(f, plan, view, ref done, total);
                if (err == null || err == "cancelled") return err;
                Say("кусками не вышло (" + err + ") — " + f.Path + " целиком");
                // Progress had counted only plan.Need for this file, so the reused bytes are
                // added. Example: Size 100, Need 30 raises total by 70.
                total += f.Size - plan.Need;        // файл теперь качается целиком
            }
            // mark is the progress reached before this file. Example: done 500 with a 40-byte
            // .part gives mark 460, and each attempt sets done to mark plus what is on disk.
            long mark = done - Math.Min(PartLength(part), f.Size); // до этого файла — не его
            int refused = 0;
            string why = null;
            for (int attempt = 0; attempt <= Retries; attempt++)
            {
                if (attempt > 0) { Say("повтор " + attempt + " для " + f.Path + ": " + why); Thread.Sleep(RetryDelayMs); }
                long have = PartLength(part);
                // A .part larger than the release file cannot be a prefix of it, so it is
                // discarded and the download restarts from zero.
                if (have > f.Size) { Disk.Delete(part); have = 0; }   // недокачанный больше всего файла — не тот
                done = mark + have;
                bool wrong = false;
                // A .part already at full length skips the request and goes straight to hashing. A
                // zero-size file still makes one request so that .part gets created.
                try { why = have < f.Size || f.Size == 0 ? Download(f, part, have, view, ref done, total, out wrong) : null; }
                catch (Exception e) { why = Short(e); }
                // Cancelling keeps the .part, so the next run resumes from it.
                if (why == "cancelled") return why;
                long got = PartLength(part);
                done = mark + Math.Min(got, f.Size);
                view.Progress(done, total);
                if (!wrong)
                {
                    // A dropped connection keeps the bytes received and the next attempt resumes
                    // from the new length.
                    if (why != null) continue;          // обрыв — повтор с того же места
                    if (got < f.Size) { why = "файл пришёл не целиком (" + got + " из " + f.Size + " Б)"; continue; }
                    // Only a full-length .part whose hash matches the manifest is promoted to the
                    // staged name.
                    if (got == f.Size && Hash.File(part) == f.Sha256)
                    {
                        Disk.Move(part, dest);
                        return null;
                    }
                }
                // Reached on a wrong declared size, on overlong data, or on a full-length file
                // with a wrong hash. The .part is deleted so the next attempt starts fresh.
                Say("не тот файл: " + f.Path + " (" + (wrong ? "размер на сервере другой" : got + " Б, хэш не сходится") + ")");
                Disk.Delete(part); done = mark;
                // Two such mismatches end the file with "refused"; a single one only costs a fresh
                // download.
                if (++refused >= 2) return "refused";
                why = "хэш не сошёлся — качаю заново";
            }
            // A fallback text covers the case where the loop ends without a recorded reason.
            return why ?? "не удалось скачать";
        }

        private static long PartLength(string part)
        {
            // A missing file counts as length 0, which for callers means nothing to resume.
            return File.Exists(part) ? new FileInfo(part).Length : 0;
        }

        // Трафик — видеть, что кусочная передача сработала (фоновые потоки — через Interlocked)
        public long SyncDownloaded { get { return Interlocked.Read(ref syncDownloaded); } }
        /// <summary>
        /// Bytes copied from the previous version of a file instead of downloaded.
        /// </summary>
        public long SyncReused { get { return Interlocked.Read(ref syncReused); } }
        private long syncDownloaded;
        private long syncReused;

        /// <summary>
        /// Builds a plan or returns null with a reason. The reason "cancelled" is checked by the
        /// caller to tell a user cancel apart from a fallback to a whole download.
        /// </summary>
        private SyncPlan PlanSync(ManifestFile f, IUpdateView view, out string why)
        {
            why = null;
            string old;
            try { old = SafePath.Combine(GameDir, f.Path); }
            catch (Exception) { why = "путь"; return null; }
            if (!File.Exists(old)) { why = "прежней версии файла нет"; return null; }

            // The signature lives beside the file on the server as files/<sha>.sig, capped at 64
            // MiB (67,108,864 bytes) when the server declares a length.
            byte[] sigBytes = GetSmall("files/" + f.Sha256 + ".sig", 64 * 1024 * 1024, out why);
            if (sigBytes == null) return null;
            BlockSync.Signature sig;
            try { sig = BlockSync.Signature.Parse(sigBytes); }
            catch (FormatException e) { why = e.Message; return null; }
            // A signature for a different length cannot describe this release file, so it is
            // rejected before the old file is scanned.
            if (sig.Length != f.Size) { why = "подпись не от этого файла"; return null; }

            view.Status("Сверяю " + Path.GetFileName(f.Path) + " с прежней версией…");
            // The delegate lets the scan stop on cancel; a null result is read here as
            // cancellation.
            long[] known = BlockSync.Match(sig, old, delegate { return view.Cancelled; });
            if (known == null) { why = "cancelled"; return null; }
            List<BlockSync.Run> runs = BlockSync.Plan(sig, known, MaxSyncRequests);
            long copy, need; int requests;
            BlockSync.Totals(runs, out copy, out need, out requests);
            // At least a tenth of the file must come from the old version. Example: a 100 MB file
            // with only 8 MB matching is fetched whole.
            if (copy < f.Size * 0.10) { why = "с прежней версией совпало мало (" + copy + " Б)"; return null; }
            Say(f.Path + ": кусками — из прежней версии " + copy + " Б, скачать " + need + " Б (запросов " + requests + ")");
            return new SyncPlan { Old = old, Runs = runs, Need = need };
        }

        // Собрать новую версию в .part: совпавшее — копированием из прежней, остальное — запросами Range.
        private string Sync(ManifestFile f, SyncPlan plan, IUpdateView view, ref long done, long total)
        {
            // Builds the new file in .part in two phases: first the reused blocks are copied in
            // order, then DownloadRuns fills the gaps in parallel.
            string old = plan.Old;
            List<BlockSync.Run> runs = plan.Runs;
            view.Status("Скачиваю обновление…");
            string part = Staged(f.Sha256) + ".part";
            long mark = done;
            string why = null;
            try
            {
                // The old file is opened with read, write and delete sharing, so other holders of
                // the file do not stop the copy.
                using (FileStream src = new FileStream(old, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 64 * 1024))
                using (FileStream dst = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.ReadWrite, 64 * 1024))
                {
                    // Preallocating the full length lets later writers seek to any NewOffset,
                    // including the parallel download threads.
                    dst.SetLength(f.Size);
                    byte[] buf = new byte[64 * 1024];
                    foreach (BlockSync.Run run in runs)
                    {
                        if (run.Download) continue;
                        if (view.Cancelled) { why = "cancelled"; break; }
                        // Each reused run is copied from its offset in the old file to its offset
                        // in the new one; downloaded runs were skipped above.
                        src.Position = run.OldOffset; dst.Position = run.NewOffset;
                        long left = run.Length;
                        while (left > 0)
                        {
                            int got = src.Read(buf, 0, (int)Math.Min(buf.Length, left));
                            // A zero read before the run is done means the old file is shorter now
                            // than when Match scanned it.
                            if (got <= 0) throw new IOException("прежняя версия файла короче, чем была при сверке");
                            dst.Write(buf, 0, got); left -= got;
                            Interlocked.Add(ref syncReused, got);
                        }
                    }
                }
                // Downloads start only after the copy streams are closed, because each worker
                // opens the .part on its own.
                if (why == null) why = DownloadRuns(f, runs, part, view, ref done, total);
                // The assembled file must hash to the manifest value; otherwise it is discarded
                // and Fetch falls back to a whole download.
                if (why == null && Hash.File(part) != f.Sha256) why = "собранный файл не сошёлся по sha256";
            }
            catch (Exception e) { why = Short(e); }
            if (why != null)
            {
                // A failed sync leaves no .part behind and rolls progress back to where this file
                // began.
                Disk.Delete(part); done = mark; view.Progress(Math.Min(done, total), total);
                return why;
            }
            // Promotion happens only after the hash matched above.
            Disk.Move(part, Staged(f.Sha256));
            view.Progress(Math.Min(done, total), total);
            return null;
        }

        // Недостающие куски — в несколько соединений параллельно
        private string DownloadRuns(ManifestFile f, List<BlockSync.Run> runs, string part,
            IUpdateView view, ref long done, long total)
        {
            // Only ranges marked Download go to the network; with none, the copied blocks were
            // enough.
            List<BlockSync.Run> todo = new List<BlockSync.Run>();
            foreach (BlockSync.Run run in runs) if (run.Download) todo.Add(run);
            if (todo.Count == 0) return null;
            // Starts at -1 so the first Interlocked.Increment hands out index 0; each index goes
            // to exactly one thread.
            int nextRun = -1;
            // Example: SyncConnections 4 with 2 ranges starts 2 threads; at least one is always
            // started.
            int n = Math.Max(1, Math.Min(SyncConnections, todo.Count));
            long got = 0;
            string err = null;
            ManualResetEventSlim stop = new ManualResetEventSlim(false);
            // Workers stop on the shared stop signal (set on the first error or a cancel) or on
            // the user's cancel.
            Func<bool> cancelled = delegate { return stop.IsSet || view.Cancelled; };
            List<Thread> ts = new List<Thread>();
            for (int i = 0; i < n; i++)
            {
                Thread t = new Thread(delegate()
                {
                    try
                    {
                        // Each worker opens its own handle with write sharing; all ranges come
                        // from one plan and go to their own offsets.
                        using (FileStream dst = new FileStream(part, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 64 * 1024))
                        {
                            for (;;)
                            {
                                if (cancelled()) break;
                                int idx = Interlocked.Increment(ref nextRun);
                                if (idx >= todo.Count) break;
                                dst.Position = todo[idx].NewOffset;
                                string e = Range(f, todo[idx].NewOffset, todo[idx].Length, dst, cancelled,
                                    delegate(int k) { Interlocked.Add(ref got, k); });
                                // The first error is kept under a lock and stop is set, so the
                                // other workers finish their current range check and exit.
                                if (e != null) { lock (todo) { if (err == null) err = e; } stop.Set(); break; }
                            }
                        }
                    }
                    catch (Exception e) { lock (todo) { if (err == null) err = Short(e); } stop.Set(); }
                }) { IsBackground = true, Name = "sync" };
                ts.Add(t);
                t.Start();
            }
            long mark = done;
            foreach (Thread t in ts)
            {
                // The calling thread polls each worker every 100 ms, passing on a cancel and
                // reporting progress from the shared counter.
                while (!t.Join(100))
                {
                    if (view.Cancelled) stop.Set();
                    view.Progress(Math.Min(mark + Interlocked.Read(ref got), total), total);
                }
            }
            // done advances by whatever arrived, even on failure; Sync resets it to its own mark
            // in that case.
            done = mark + Interlocked.Read(ref got);
            if (err != null) return err;
            if (view.Cancelled) return "cancelled";
            return null;
        }

        // Небольшой файл с сервера целиком, не больше max байт
        private byte[] GetSmall(string rel, int max, out string why)
        {
            // Returns the body, or null with a reason phrased for signature fetching, since
            // PlanSync is its only caller.
            why = null;
            try
            {
                using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(ConnectSeconds + StallSeconds)))
                using (HttpResponseMessage resp = http.GetAsync(BaseUrl + rel, cts.Token).GetAwaiter().GetResult())
                {
                    // A missing signature gets its own message, so the log tells it apart from
                    // other HTTP errors.
                    if (resp.StatusCode == HttpStatusCode.NotFound) { why = "подписи на сервере нет"; return null; }
                    if (!resp.IsSuccessStatusCode) { why = "подпись: сервер ответил " + (int)resp.StatusCode; return null; }
                    // The limit is enforced against a declared Content-Length before the body is
                    // read.
                    if (resp.Content.Headers.ContentLength != null && resp.Content.Headers.ContentLength.Value > max)
                    { why = "подпись больше " + max + " Б"; return null; }
                    byte[] b = resp.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                    // Signature bytes count toward total traffic but not toward the game file
                    // progress.
                    BytesDownloaded += b.Length;
                    return b;
                }
            }
            catch (Exception e) { why = "подпись не скачалась (" + Short(e) + ")"; return null; }
        }

        // Кусок [from, from + len) файла из сети в dst; обрыв — повтор с недокачанного места.
        private string Range(ManifestFile f, long from, long len, Stream dst,
            Func<bool> cancelled, Action<int> onBytes)
        {
            // got counts bytes of this range written so far; each retry asks only for the rest,
            // starting at from + got.
            long got = 0; string why = null;
            byte[] buf = new byte[64 * 1024];
            for (int i = 0; i <= Retries && got < len; i++)
            {
                if (i > 0) { Say("повтор куска " + f.Path + " @" + (from + got) + ": " + why); Thread.Sleep(RetryDelayMs); }
                try
                {
                    using (HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, BaseUrl + "files/" + f.Sha256))
                    {
                        // The end of the range is inclusive. Example: from 1000, len 500 requests
                        // bytes=1000-1499.
                        req.Headers.Range = new RangeHeaderValue(from + got, from + len - 1);
                        HttpResponseMessage resp;
                        using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(ConnectSeconds + StallSeconds)))
                            resp = http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token).GetAwaiter().GetResult();
                        using (resp)
                        {
                            // Any answer other than 206, a range starting elsewhere, or a declared
                            // total length differing from the manifest size fails at once without
                            // retries.
                            if (resp.StatusCode != HttpStatusCode.PartialContent ||
                                resp.Content.Headers.ContentRange == null ||
                                resp.Content.Headers.ContentRange.From != from + got ||
                                (resp.Content.Headers.ContentRange.Length != null &&
                                 resp.Content.Headers.ContentRange.Length.Value != f.Size))
                                return "сервер не отдаёт файл кусками (" + (int)resp.StatusCode + ")";
                            using (Stream net = resp.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                                while (got < len)
                                {
                                    if (cancelled()) return "cancelled";
                                    // Reads no more than the range still needs, so bytes past len
                                    // are never written to dst.
                                    Task<int> read = net.ReadAsync(buf, 0, (int)Math.Min(buf.Length, len - got));
                                    // A read that produces nothing within StallSeconds ends this
                                    // attempt; the outer loop retries from the current position.
                                    if (!read.Wait(TimeSpan.FromSeconds(StallSeconds))) { why = "нет данных " + StallSeconds + " с"; break; }
                                    int n = read.Result;
                                    if (n <= 0) { why = "кусок оборвался (" + got + " из " + len + " Б)"; break; }
                                    dst.Write(buf, 0, n); got += n;
                                    // Counted in both totals, and onBytes feeds the per-file
                                    // counter that the calling thread reports as progress.
                                    Interlocked.Add(ref bytesDownloaded, n); Interlocked.Add(ref syncDownloaded, n);
                                    onBytes(n);
                                }
                        }
                    }
                }
                catch (Exception e) { why = Short(e); }
            }
            // Success only when the whole range arrived; otherwise the last recorded reason is
            // returned.
            return got >= len ? null : (why ?? "кусок не скачался");
        }

        // Докачать файл в part с offset. wrongSize — сервер отдаёт другой размер, чем в выпуске:
        // повтор не поможет, такой файл не принимается.
        private string Download(ManifestFile f, string part, long offset, IUpdateView view, ref long done, long total, out bool wrongSize)
        {
            // Returns null when the stream ended normally. Fetch then checks the length and hash
            // of the .part itself.
            wrongSize = false;
            using (HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, BaseUrl + "files/" + f.Sha256))
            {
                // An open-ended range asks for everything from offset; offset 0 sends a plain
                // request.
                if (offset > 0) req.Headers.Range = new RangeHeaderValue(offset, null);
                HttpResponseMessage resp;
                using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(ConnectSeconds + StallSeconds)))
                    resp = http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token).GetAwaiter().GetResult();
                using (resp)
                {
                    // The server refused the range; the .part is deleted so the next attempt in
                    // Fetch starts from byte 0.
                    if (resp.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable) { Disk.Delete(part); return "сервер не дал докачать (416) — заново"; }
                    if (!resp.IsSuccessStatusCode) return "сервер ответил " + (int)resp.StatusCode;
                    // A resume counts only when a ranged request got 206; a 200 means the server
                    // is sending the whole file again.
                    bool resumed = offset > 0 && resp.StatusCode == HttpStatusCode.PartialContent;
                    // The total size comes from Content-Length for a full response and from the
                    // total in Content-Range for a partial one; either may be absent.
                    long? declared = !resumed ? resp.Content.Headers.ContentLength
                        : resp.Content.Headers.ContentRange == null ? null
                        : resp.Content.Headers.ContentRange.Length;
                    if (declared != null && declared.Value != f.Size)
                        { wrongSize = true; return "размер " + declared.Value + " вместо " + f.Size; }
                    // Example: offset 40 of a 100-byte file answered with 200 subtracts 40 from
                    // done, and the .part is recreated below.
                    if (!resumed) { done -= Math.Min(offset, f.Size); offset = 0; }   // сервер отдаёт всё заново — счёт тоже с нуля
                    long want = f.Size - offset;
                    Stopwatch sw = Stopwatch.StartNew(); long lastTick = 0;
                    using (Stream net = resp.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                    using (FileStream fs = new FileStream(part, resumed ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024))
                    {
                        byte[] buf = new byte[64 * 1024];
                        long got = 0;
                        for (;;)
                        {
                            if (view.Cancelled) return "cancelled";
                            Task<int> read = net.ReadAsync(buf, 0, buf.Length);
                            if (!read.Wait(TimeSpan.FromSeconds(StallSeconds)))
                            { resp.Dispose(); return "нет данных " + StallSeconds + " с"; }   // закрытие ответа прерывает зависшее чтение
                            int n = read.Result;
                            if (n <= 0) break;
                            // Allows 1 MiB beyond the expected remainder before flagging the size
                            // as wrong.
                            if (got + n > want + (1 << 20)) { wrongSize = true; return "сервер отдаёт больше, чем в выпуске"; }   // не писать на диск бесконечный поток
                            fs.Write(buf, 0, n); got += n; BytesDownloaded += n; done += n;
                            // Progress is reported at most about every 100 ms to avoid flooding
                            // the view.
                            if (sw.ElapsedMilliseconds - lastTick >= 100) { lastTick = sw.ElapsedMilliseconds; view.Progress(Math.Min(done, total), total); }
                        }
                        // For a partial response Content-Length is the length of the range sent,
                        // which matches got when the transfer completed.
                        long? readLen = resp.Content.Headers.ContentLength;
                        // сервер закрыл соединение, не дослав объявленного
                        if (readLen != null && got < readLen.Value) return "соединение оборвалось (" + got + " из " + readLen.Value + " Б)";
                    }
                }
            }
            return null;
        }

        // --- журнал замены: что не сделано — доделывается при следующем запуске ---
        private sealed class Journal
        {
            /// <summary>
            /// Default empty strings keep ToJson from writing nulls.
            /// </summary>
            public string Build = "", Version = "", Platform = "", Exe = "";
            public int Protocol;
            public readonly List<ManifestFile> Files = new List<ManifestFile>();   // полный список файлов выпуска
            public readonly List<string> Replace = new List<string>();             // что менять: новое из update
            public readonly List<string> Delete = new List<string>();             // лишнее
            // файл выпуска → убираемый файл, который переименовывается на его место
            public readonly Dictionary<string, string> Moves = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Embeds the release as a manifest, so Parse can rebuild and check it with
            /// Manifest.Parse.
            /// </summary>
            public string ToJson()
            {
                Manifest wrap = new Manifest { Version = Version, Build = Build, Protocol = Protocol };
                PlatformBuild pb = new PlatformBuild { Exe = Exe };
                pb.Files.AddRange(Files);
                wrap.Platforms[Platform] = pb;
                StringBuilder b = new StringBuilder();
                b.Append("{\"replace\": [");
                // Paths go through MiniJson.Quote, so names with quotes or backslashes survive the
                // round trip.
                for (int i = 0; i < Replace.Count; i++) b.Append(i > 0 ? ", " : "").Append(MiniJson.Quote(Replace[i]));
                b.Append("],\n\"delete\": [");
                for (int i = 0; i < Delete.Count; i++) b.Append(i > 0 ? ", " : "").Append(MiniJson.Quote(Delete[i]));
                b.Append("],\n\"moves\": {");
                bool first = true;
                foreach (KeyValuePair<string, string> mv in Moves)
                {
                    b.Append(first ? "" : ", ").Append(MiniJson.Quote(mv.Key)).Append(": ").Append(MiniJson.Quote(mv.Value));
                    first = false;
                }
                b.Append("},\n\"platform\": ").Append(MiniJson.Quote(Platform));
                b.Append(",\n\"manifest\": ").Append(wrap.ToJson()).Append("}\n");
                return b.ToString();
            }

            /// <summary>
            /// Any structural problem throws; Recover treats every exception here as a damaged
            /// journal.
            /// </summary>
            public static Journal Parse(string text)
            {
                Dictionary<string, object> d = MiniJson.Parse(text) as Dictionary<string, object>;
                if (d == null) throw new FormatException("журнал — не объект");
                // Missing "platform", "manifest", "replace" or "delete" keys throw from the
                // indexer; only "moves" is optional.
                string platform = d["platform"] as string;
                Dictionary<string, object> man = d["manifest"] as Dictionary<string, object>;
                if (man == null || platform == null) throw new FormatException("журнал без выпуска");
                Manifest m = Manifest.Parse(MiniJson.Write(man));
                PlatformBuild build = m.For(platform);
                if (build == null) throw new FormatException("журнал без платформы");
                Journal j = new Journal { Build = m.Build, Version = m.Version, Protocol = m.Protocol,
                    Platform = platform, Exe = build.Exe };
                j.Files.AddRange(build.Files);
                foreach (string rel in (List<object>)d["replace"])
                {
                    // Every path to replace must be in the embedded release, so Apply can look it
                    // up in the file list.
                    if (build.Find(rel) == null) throw new FormatException("журнал: «" + rel + "» нет в выпуске");
                    j.Replace.Add(rel);
                }
                foreach (string rel in (List<object>)d["delete"])
                {
                    // Delete paths and move sources pass only when SafePath.Check returns null;
                    // they are not required to be in the release.
                    if (SafePath.Check(rel) != null) throw new FormatException("журнал: путь «" + rel + "»");
                    j.Delete.Add(rel);
                }
                object moves;
                if (d.TryGetValue("moves", out moves) && moves is Dictionary<string, object>)
                    foreach (KeyValuePair<string, object> kv in (Dictionary<string, object>)moves)
                    {
                        string from = kv.Value as string;
                        // A move target must be a release file, and its source must be a string
                        // passing the same path check as deletes.
                        if (build.Find(kv.Key) == null || from == null || SafePath.Check(from) != null)
                            throw new FormatException("журнал: перенос «" + kv.Key + "»");
                        j.Moves[kv.Key] = from;
                    }
                return j;
            }
        }

        // Довести прерванную замену, если журнал остался. null — доводить нечего.
        public string Recover(IUpdateView view)
        {
            // No journal means nothing was interrupted; null tells Run there is nothing to log.
            if (!File.Exists(JournalPath)) return null;
            Journal j;
            try { j = Journal.Parse(File.ReadAllText(JournalPath, Encoding.UTF8)); }
            catch (Exception e)
            {
                // Deleting installed.json as well makes the next Update hash every file instead of
                // trusting stale sizes and mtimes.
                Disk.Delete(JournalPath); Disk.Delete(StatePath);   // installed.json мог остаться от прежней версии — следующая сверка пойдёт по хэшам
                return "журнал замены испорчен (" + e.Message + ") — игра сверится по хэшам при следующем обновлении";
            }
            if (view != null) view.Status("Довожу прерванное обновление…");
            // A fresh state with no entries: Apply records every release file from disk after
            // placing them.
            InstalledState state = new InstalledState { Build = j.Build, Version = j.Version,
                Protocol = j.Protocol, Platform = j.Platform, Exe = j.Exe };
            // The journal stays on disk if Apply fails, so the next start tries again.
            string err = Apply(j, state);
            if (err != null) return "прерванную замену довести не удалось: " + err;
            return "прерванная замена доведена: версия " + j.Version;
        }

        // Замена по журналу. Повторный проход после сбоя безопасен: уже поставленное не трогается,
        // старое откладывается в update\old.
        private string Apply(Journal j, InstalledState state)
        {
            // что из Replace ещё не стоит
            List<ManifestFile> make = new List<ManifestFile>();
            // Case-insensitive lookup of release entries by path, matching how the rest of Apply
            // compares paths.
            Dictionary<string, ManifestFile> wanted = new Dictionary<string, ManifestFile>(StringComparer.OrdinalIgnoreCase);
            foreach (ManifestFile f in j.Files) wanted[f.Path] = f;
            foreach (string rel in j.Replace)
            {
                ManifestFile want = wanted[rel];
                string full = SafePath.Combine(GameDir, rel);
                FileInfo fi = new FileInfo(full);
                // A file already of the right size and hash is skipped. This keeps a second pass
                // after a crash from touching finished files.
                if (!fi.Exists || fi.Length != want.Size || Hash.File(full) != want.Sha256) make.Add(want);   // уже стоит — не трогать
            }
            // сколько файлов ставится из одного подготовленного: все, кроме последнего, — копией
            Dictionary<string, int> ask = new Dictionary<string, int>(StringComparer.Ordinal);
            // Counts how many pending paths share each staged hash; only the last of them may
            // consume the staged file by a move.
            foreach (ManifestFile f in make) ask[f.Sha256] = (ask.ContainsKey(f.Sha256) ? ask[f.Sha256] : 0) + 1;

            // Checked before any change: every pending file needs a staged copy or a source for
            // its planned move that still exists.
            foreach (ManifestFile f in make)
            {
                if (File.Exists(Staged(f.Sha256))) continue;
                string from;
                if (!j.Moves.TryGetValue(f.Path, out from) || !File.Exists(SafePath.Combine(GameDir, from)))
                {
                    // ставить нечего — пусть следующее обновление скачает заново
                    Disk.Delete(StatePath);
                    // The journal is kept; only installed.json is deleted, so the next Update
                    // rehashes and downloads what is missing.
                    return "нет скачанного файла для «" + f.Path + "» — обновление скачает его заново (нужна сеть)";
                }
            }

            // Counts completed disk operations, solely for TestFailAfterApplyOps.
            int ops = 0;
            try
            {
                foreach (ManifestFile f in make)
                {
                    string full = SafePath.Combine(GameDir, f.Path);
                    string src = Staged(f.Sha256);
                    string moved;
                    // A planned move is used only if its source still exists and is not the
                    // destination itself.
                    bool fromSpare = j.Moves.TryGetValue(f.Path, out moved) && File.Exists(SafePath.Combine(GameDir, moved))
                        && !string.Equals(SafePath.Combine(GameDir, moved), full, StringComparison.OrdinalIgnoreCase);
                    // The current file is parked in update\old before the new one is placed, so no
                    // file is overwritten in place.
                    if (File.Exists(full))
                    {
                        string back = SafePath.Combine(OldDir, f.Path);
                        if (File.Exists(back)) Disk.Delete(full);          // старое уже отложено прошлым проходом
                        else { Directory.CreateDirectory(Path.GetDirectoryName(back)); File.Move(full, back); }
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(full));
                    // The removed file is renamed onto the new path; no staged file is consumed.
                    if (fromSpare) { File.Move(SafePath.Combine(GameDir, moved), full); Moved++; if (++ops == TestFailAfterApplyOps) throw new SimulatedPowerLossException(); continue; }   // перенос на месте: ничего не копируется
                    // Example: three paths sharing one hash give ask 3, so the first two are
                    // copied and the third takes the staged file by move.
                    if (--ask[f.Sha256] > 0)                        // этот же файл нужен ещё раз — только копией
                    {
                        File.Copy(src, full + ".tmp", true);        // на том же диске
                        // File.Move does not overwrite, and the destination was parked or deleted
                        // above, so this rename creates the file.
                        File.Move(full + ".tmp", full);             // атомарное переименование
                    }
                    else File.Move(src, full);                      // последняя — переносом
                    if (++ops == TestFailAfterApplyOps) throw new SimulatedPowerLossException();
                }
                // Removed files are parked in update\old too, not deleted outright, unless an
                // earlier pass already parked a copy.
                foreach (string rel in j.Delete)
                {
                    string full = SafePath.Combine(GameDir, rel);
                    if (!File.Exists(full)) continue;
                    string back = SafePath.Combine(OldDir, rel);
                    if (File.Exists(back)) Disk.Delete(full);              // старое уже отложено прошлым проходом
                    else { Directory.CreateDirectory(Path.GetDirectoryName(back)); File.Move(full, back); }
                    if (++ops == TestFailAfterApplyOps) throw new SimulatedPowerLossException();
                }
            }
            catch (SimulatedPowerLossException) { throw; }     // испытание отказа диска — наружу: «прерванная замена доведена» врало бы
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Say("замена прервана: " + e);
                // часть файлов могла замениться — журнал жив, замена доделается при запуске
                return "не удалось заменить файлы игры (" + Short(e) + ") — закрой игру и запусти лаунчер ещё раз, замена доведётся";
            }

            // Confirms that every release file exists. Entries already in state (from Update) are
            // kept; the rest are recorded with the manifest hash and current size and mtime.
            foreach (ManifestFile f in j.Files)
            {
                string full = SafePath.Combine(GameDir, f.Path);
                if (!File.Exists(full)) return "после замены нет «" + f.Path + "»";
                InstalledState.Entry e;
                if (!state.Files.TryGetValue(f.Path, out e))
                    state.Files[f.Path] = Entry(f.Path, f.Sha256, full);
            }
            // Saving first means a crash between these two lines leaves a journal that Recover
            // simply replays.
            state.Save(StatePath);     // состояние — до удаления журнала
            Disk.Delete(JournalPath);
            // Runs after the journal is gone, because CleanUpdateDir does nothing while a journal
            // exists.
            CleanUpdateDir();
            // Removing files may leave empty folders inside GameDir.
            RemoveEmptyDirs(GameDir);
            return null;
        }

        // Убрать из update отложенное старое и подготовленные файлы; недокачанные .part остаются.
        private void CleanUpdateDir()
        {
            // While a journal exists, parked and staged files may still be needed by Recover.
            if (!Directory.Exists(UpdateDir) || File.Exists(JournalPath)) return;  // журнал жив — всё нужно для доведения замены
            try { if (Directory.Exists(OldDir)) Directory.Delete(OldDir, true); }
            catch (Exception e) { Say("не удалось убрать update/old: " + e.Message); }
            // Every top-level file except .part files is deleted, so interrupted downloads can
            // still resume.
            foreach (string file in Directory.GetFiles(UpdateDir))
                if (!Path.GetFileName(file).EndsWith(".part", StringComparison.Ordinal)) Disk.Delete(file);
        }

        // пустые папки, оставшиеся после убранных файлов
        private static void RemoveEmptyDirs(string dir)
        {
            // Depth-first, so empty nested folders are removed bottom up; GameDir itself is never
            // removed, and any failure is ignored.
            if (!Directory.Exists(dir)) return;
            foreach (string child in Directory.GetDirectories(dir))
            {
                RemoveEmptyDirs(child);
                try { if (Directory.GetFileSystemEntries(child).Length == 0) Directory.Delete(child); } catch (Exception) { }
            }
        }

        // Лаунчер устарел, если его sha не совпадает с объявленным в выпуске.
        public static bool LauncherOutdated(string self, Manifest m)
        {
            // No launcher entry in the manifest, or no file at self, is never read as outdated.
            if (m == null || m.Launcher == null || !File.Exists(self)) return false;
            return Hash.File(self) != m.Launcher.Sha256;
        }

        // Скачать новый лаунчер в update\<sha>; путь к нему или null (причина — в why).
        public string FetchLauncher(Manifest m, IUpdateView view, out string why)
        {
            Directory.CreateDirectory(UpdateDir);
            string dest = Staged(m.Launcher.Sha256);
            // A staged launcher whose hash already matches is returned without any network
            // traffic.
            if (File.Exists(dest) && Hash.File(dest) == m.Launcher.Sha256) { why = null; return dest; }
            // Progress starts from bytes already in the .part, as Fetch will resume from them.
            long done = Math.Min(PartLength(dest + ".part"), m.Launcher.Size);
            long total = m.Launcher.Size;
            // Goes through the same resumable, hash-checked Fetch as game files, without block
            // sync.
            why = Fetch(m.Launcher, null, view, ref done, ref total);
            // The "refused" code is turned into a message about the launcher file.
            if (why == "refused") why = "лаунчер с сервера не совпадает с выпуском (повреждён или подменён)";
            if (why != null) return null;
            return dest;
        }

        // Подменить свой exe: текущий — в .old, новый — на его место; при сбое — вернуть как было.
        public static void SwapLauncher(string self, string fresh)
        {
            // Any old backup is deleted first, since File.Move throws if the destination exists.
            string backup = self + ".old";
            Disk.Delete(backup);
            File.Move(self, backup);
            // If the new exe cannot be moved into place, the backup is moved back and the error is
            // rethrown.
            try { File.Move(fresh, self); }
            catch (Exception) { File.Move(backup, self); throw; }
        }

        /// <summary>
        /// Deletes the backup that SwapLauncher left.
        /// </summary>
        public static void CleanupLauncher(string self) { Disk.Delete(self + ".old"); }

        /// <summary>
        /// Makes one short line for the player out of an exception.
        /// </summary>
        public static string Short(Exception e)
        {
            while (e is AggregateException && e.InnerException != null) e = e.InnerException;
            // AggregateException wrappers from blocking waits are peeled off first, so the message
            // names the real error.
            string s = e.Message;
            // One level of inner message is appended, except for FormatException, whose own
            // message is kept alone.
            if (e.InnerException != null && !(e is FormatException)) s += " → " + e.InnerException.Message;
            // The text is cut to 300 characters so it fits in one status line.
            return s.Length <= 300 ? s : s.Substring(0, 300);
        }
    }
}
