/*
 * Looks up GitLab projects, pipelines and jobs over the REST API, downloads files, and deletes or
 * renames projects, all through one HttpClient that carries the PRIVATE-TOKEN header. The ids are
 * strings that feed each other. GetProjectId gives the project id used by GetPipelinesID,
 * GetPipelinesStatus, GetJobId, vbDeleteProject and vbRenameProjectName, and GetJobId also needs a
 * pipeline id. Every public method blocks on .Result and runs its request in a do/while retry loop
 * bounded by inRetryMax. Each exception goes to m_fmServer.vfPrintLog, and a method that gives up
 * returns "-1", "" or false.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace TCPServer
{
    class GitLabApi
    {
        /// <summary>
        /// The constructor creates this client once per instance. The token header and base address
        /// it sets apply to every request below, and no method changes them.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Each loop ends with while (inRetry-- &gt; 0), which tests 5, 4, 3, 2, 1 and 0 before
        /// stopping. A request is therefore made up to 6 times, with no pause between attempts.
        /// </summary>
        private int inRetryMax = 5;

        public GitLabApi(string token, string baseUrl)
        {
            _httpClient = new HttpClient();
            _httpClient.DefaultRequestHeaders.Add("PRIVATE-TOKEN", token);
            // Requests use relative paths such as "projects/12". By Uri resolution these are
            // appended to baseUrl only when it ends with "/"; otherwise they replace its last path
            // segment.
            _httpClient.BaseAddress = new Uri(baseUrl);
        }



        public string GetProjectId(string strProjectName)
        {
            // "-1" is the not-found value callers must test for. A real id replaces it and ends
            // the loop.
            string strProjectId = "-1";
            int inRetry = inRetryMax;
            int inPage = 1;

            do
            {
                try
                {
                    // The project list comes a page (up to 100 projects) at a time.
                    var response = _httpClient.GetAsync("projects/?per_page=100&page=" + inPage);
                    // A non-2xx status throws here and is handled in the catch like any other
                    // exception, so the IsSuccessStatusCode branch below runs only for successful
                    // responses.
                    response.Result.EnsureSuccessStatusCode();

                    HttpResponseMessage result = response.Result;

                    if (result.IsSuccessStatusCode)
                    {
                        Task<string> resultContent = result.Content.ReadAsStringAsync();
                        List<GitProjectData> datas = JsonConvert.DeserializeObject<List<GitProjectData>>(resultContent.Result);

                        List<GitProjectData> gitProjectList = datas;
                        // The whole path_with_namespace must match, case-insensitively, so
                        // "group/tool" does not find "group/tools-old".
                        int nIndex = gitProjectList.FindIndex(x => x.path_with_namespace.ToLower() == strProjectName.ToLower());

                        if (nIndex >= 0)
                            strProjectId = datas[nIndex].id;

                        // A project that is not found is retried like an error, so a missing name
                        // costs all 6 passes before "-1" is returned.
                        if (strProjectId != "-1")
                            break;
                        // A full page may have more after it: the next page is read without using
                        // up a retry; after the last page a retry starts again at the first.
                        inPage = datas.Count == 100 ? inPage + 1 : 1;
                        // Worked example with 250 projects and no match: pages 1 and 2 each return
                        // 100, so inPage rises to 3 and inRetry is bumped back each time. Page 3
                        // returns 50, inPage resets to 1 and the attempt is spent, so six passes
                        // make 18 requests before "-1" comes back. With exactly 100 projects, an
                        // empty page 2 is read before the reset.
                        if (inPage > 1)
                            inRetry++;

                    }
                }
                catch (Exception ex)
                {
                    // An exception leaves inPage unchanged, so the next attempt asks for the same
                    // page, and that attempt counts against inRetry.
                    m_fmServer.vfPrintLog("GetProjectId ProjectName:" + strProjectName + " Ex:\t" + ex.ToString());
                }
            } while (inRetry-- > 0);

            return strProjectId;
        }

        public string GetPipelinesStatus(string strProjectId)
        {
            string strStatus = "";
            int inRetry = inRetryMax;

            do
            {
                try
                {
                    // Only the first pipeline in the returned list is read. An empty list or an
                    // empty status keeps "" and is retried, so a project with no pipelines costs
                    // six requests and returns "".
                    var response = _httpClient.GetAsync("projects/" + strProjectId + "/pipelines");
                    response.Result.EnsureSuccessStatusCode();

                    HttpResponseMessage result = response.Result;

                    if (result.IsSuccessStatusCode)
                    {
                        Task<string> resultContent = result.Content.ReadAsStringAsync();
                        List<GitPipelinesData> datas = JsonConvert.DeserializeObject<List<GitPipelinesData>>(resultContent.Result);
                        if (datas != null && datas.Count > 0)
                            strStatus = datas[0].status;
                        if (strStatus != "")
                            break;

                    }
                }
                catch (Exception ex)
                {
                    m_fmServer.vfPrintLog("GetPipelinesStatus ProjectId:" + strProjectId + " Ex:\t" + ex.ToString());
                }
            } while (inRetry-- > 0);

            return strStatus;
        }

        public string GetPipelinesID(string strProjectId)
        {
            string strPipelinesId = "-1";
            int inRetry = inRetryMax;

            do
            {
                try
                {
                    // This is the same request as GetPipelinesStatus but a separate call. An id
                    // and a status fetched one after the other describe the same pipeline only if
                    // no new one appears on the server in between.
                    var response = _httpClient.GetAsync("projects/" + strProjectId + "/pipelines");
                    response.Result.EnsureSuccessStatusCode();

                    HttpResponseMessage result = response.Result;

                    if (result.IsSuccessStatusCode)
                    {
                        Task<string> resultContent = result.Content.ReadAsStringAsync();
                        List<GitPipelinesData> datas = JsonConvert.DeserializeObject<List<GitPipelinesData>>(resultContent.Result);
                        if (datas != null && datas.Count > 0)
                            strPipelinesId = datas[0].id;
                        if (strPipelinesId != "-1")
                            break;

                    }
                }
                catch (Exception ex)
                {
                    m_fmServer.vfPrintLog("GetPipelinesID ProjectId:" + strProjectId + " Ex:\t" + ex.ToString());
                }
            } while (inRetry-- > 0);

            return strPipelinesId;
        }

        public string GetJobId(string strProjectID, string strPipelinesID, string strJobName)
        {
            string strJobId = "-1";
            int inRetry = inRetryMax;
            int inPage = 1;

            do
            {
                try
                {
                    // When the catch runs after a failure on a later page, inPage is left as it
                    // was, so the retry requests that same page and spends an attempt.
                    var response = _httpClient.GetAsync("projects/" + strProjectID + "/pipelines/" + strPipelinesID + "/jobs?per_page=100&page=" + inPage);

                    response.Result.EnsureSuccessStatusCode();

                    HttpResponseMessage result = response.Result;

                    if (result.IsSuccessStatusCode)
                    {
                        Task<string> resultContent = result.Content.ReadAsStringAsync();
                        List<GitJobData> datas = JsonConvert.DeserializeObject<List<GitJobData>>(resultContent.Result);
                        List<GitJobData> jobList = datas;
                        // This is the same whole-name, case-insensitive rule and the same paging
                        // as GetProjectId, applied to the job name. "-1" is returned when no job
                        // matches after all attempts.
                        int nIndex = jobList.FindIndex(x => x.name.ToLower() == strJobName.ToLower());

                        if (nIndex >= 0)
                            strJobId = datas[nIndex].id;

                        if (strJobId != "-1")
                            break;
                        inPage = datas.Count == 100 ? inPage + 1 : 1;
                        if (inPage > 1)
                            inRetry++;
                    }
                }
                catch (Exception ex)
                {
                    m_fmServer.vfPrintLog("GetProductBuildJobId ProjectId:" + strProjectID + " PipelinesID:" + strPipelinesID + " Ex:\t" + ex.ToString());
                }
            } while (inRetry-- > 0);

            return strJobId;
        }
        /// <summary>
        /// An error status is retried like an exception and nothing is saved for it. FileMode.Create
        /// truncates an existing file at strSavePath. Both streams are closed and nulled on success and in
        /// the catch, so a retry never reuses a half-open handle.
        /// </summary>
        public bool vbDownloadFile(string strDownloadUrl, string strSavePath)
        {
            bool bDownloadFile = false;
            int inRetry = inRetryMax;
            Stream content = null;
            FileStream fileStream = null;

            do
            {
                try
                {
                    // An absolute strDownloadUrl is used as given and ignores BaseAddress, while a
                    // relative one is resolved against it. The PRIVATE-TOKEN header is sent either
                    // way.
                    Task<HttpResponseMessage> response = _httpClient.GetAsync(strDownloadUrl);

                    HttpResponseMessage result = response.Result;
                    result.EnsureSuccessStatusCode();

                    // GetAsync without a completion option buffers the whole body before
                    // returning, so this stream reads from memory and CopyTo only writes the file.
                    content = result.Content.ReadAsStreamAsync().Result;
                    fileStream = new FileStream(strSavePath, FileMode.Create);
                    content.CopyTo(fileStream);
                    fileStream.Close();
                    content.Close();
                    content = null;
                    fileStream = null;
                    bDownloadFile = true;

                    break;
                }
                catch (Exception ex)
                {
                    // A failure inside CopyTo leaves a partly written file at strSavePath. The
                    // next successful attempt truncates it, but if every attempt fails it stays on
                    // disk while false is returned.
                    m_fmServer.vfPrintLog("vbDownloadFile DownloadUrl:" + strDownloadUrl + " SavePath:" + strSavePath + " Ex:\t" + ex.ToString());
                    bDownloadFile = false;
                    if (fileStream != null)
                        fileStream.Close();
                    if (content != null)
                        content.Close();
                    content = null;
                    fileStream = null;
                }
            } while (inRetry-- > 0);

            return bDownloadFile;
        }

        public bool vbDeleteProject(string strProjectID)
        {
            bool bDeleteProject = false;
            int inRetry = inRetryMax;

            do
            {
                try
                {
                    // Any 2xx status counts as success and ends the loop. A failed attempt is sent
                    // again, for up to six DELETE requests in all.
                    var response = _httpClient.DeleteAsync("projects/" + strProjectID);
                    response.Result.EnsureSuccessStatusCode();

                    HttpResponseMessage result = response.Result;

                    bDeleteProject = result.IsSuccessStatusCode;

                    if (bDeleteProject)
                        break;
                }
                catch (Exception ex)
                {
                    m_fmServer.vfPrintLog("vbDeleteProject strProjectID:" + strProjectID + " Ex:\t" + ex.ToString());
                    bDeleteProject = false;
                }
            } while (inRetry-- > 0);

            return bDeleteProject;
        }

        public bool vbRenameProjectName(string strProjectID, string strNewProjectName)
        {
            bool bRenameProjectName = false;
            int inRetry = inRetryMax;

            do
            {
                try
                {
                    // Both path and name get strNewProjectName, so the project's URL path changes
                    // as well. Later GetProjectId calls must use the new path, because they
                    // compare against path_with_namespace.
                    var json = JsonConvert.SerializeObject(new { path = strNewProjectName, name = strNewProjectName });
                    HttpContent content = new StringContent(json, Encoding.UTF8, "application/json");

                    var response = _httpClient.PutAsync("projects/" + strProjectID, content);
                    response.Result.EnsureSuccessStatusCode();

                    HttpResponseMessage result = response.Result;

                    bRenameProjectName = result.IsSuccessStatusCode;

                    if (bRenameProjectName)
                        break;
                }
                catch (Exception ex)
                {
                    m_fmServer.vfPrintLog("vbRenameProjectName ProjectID:" + strProjectID + " NewProjectName:" + strNewProjectName + " Ex:\t" + ex.ToString());
                    bRenameProjectName = false;
                }
            } while (inRetry-- > 0);

            return bRenameProjectName;
        }


        /// <summary>
        /// These structs are the deserialization targets for the JSON arrays. Newtonsoft fills each
        /// field from the property of the same name, ignores other JSON properties, and leaves a
        /// field null when its property is absent.
        /// </summary>
        struct GitProjectData
        {
            public string id;
            public string path_with_namespace;
        }

        struct GitPipelinesData
        {
            public string id;
            public string status;
        }

        struct GitJobData
        {
            public string id;
            public string stage;
            public string name;
            public string status;
        }


    }

}
