/*
 * Checks download addresses and creates download task records, and passes task reads,
 * desired-state changes, pause-all and worker snapshots straight to DownloadTaskDAL. An address is
 * accepted only if it has at most 8192 characters and no control characters. It must also be
 * either an absolute http, https or ftp URL with a host, or a magnet link that starts with
 * "magnet:?" and contains "xt=urn:". CreateTask rejects a non-positive user, an invalid address,
 * or a request id that is not in Guid format "N" (32 hex digits, no hyphens). It then builds the
 * model and returns whatever Insert returns.
 */
using System.Collections.Generic;
using CalteTra.DAL;
using CalteTra.Model;
using System;
using System.IO;
using System.Linq;
namespace CalteTra.BLL{public class DownloadTaskBLL{private readonly DownloadTaskDAL _mDownloadTaskDAL;public DownloadTaskBLL(DataHelper20251029 mDataHelper20251029){_mDownloadTaskDAL=new DownloadTaskDAL(mDataHelper20251029);}
public static bool IsValidAddress(string address){if(string.IsNullOrWhiteSpace(address)||address.Length>8192||address.Any(char.IsControl))return false;
Uri uri;
if(!Uri.TryCreate(address,UriKind.Absolute,out uri))return false;
if(uri.Scheme=="magnet")return address.StartsWith("magnet:?",StringComparison.OrdinalIgnoreCase)&&address.Contains("xt=urn:",StringComparison.OrdinalIgnoreCase);
return(uri.Scheme==Uri.UriSchemeHttp||uri.Scheme==Uri.UriSchemeHttps||uri.Scheme==Uri.UriSchemeFtp)&&!string.IsNullOrWhiteSpace(uri.Host);}
public DownloadTaskModel CreateTask(int userId,int permissionId,string address,string requestId){if(userId<=0||!IsValidAddress(address)||!Guid.TryParseExact(requestId,"N",out var parsed))throw new ArgumentException("下载参数错误");
var id=Guid.NewGuid().ToString("N");
// Magnet links get a placeholder name. Other URLs use the unescaped last path segment, so a path
// /files/a%20b.zip gives "a b.zip", and a path ending in '/' gives an empty name that is replaced
// by a default on the next line.
var name=address.StartsWith("magnet:",StringComparison.OrdinalIgnoreCase)?"正在获取磁力元数据…":Uri.UnescapeDataString(Path.GetFileName(new Uri(address).AbsolutePath));
// Gid is the first 16 hex characters of the newly generated task id.
var m=new DownloadTaskModel{TaskId=id,UserId=userId,PermissionId=permissionId,RequestId=requestId,SourceAddress=address,Gid=id.Substring(0,16),FileName=string.IsNullOrEmpty(name)?"下载任务":name};
return _mDownloadTaskDAL.Insert(m);
}
public List<DownloadTaskModel> GetForUser(int userId)=>_mDownloadTaskDAL.GetForUser(userId);
public DownloadTaskModel? GetForUser(string taskId,int userId)=>_mDownloadTaskDAL.GetForUser(taskId,userId);
public bool SetDesiredState(string taskId,int? userId,string desired)=>_mDownloadTaskDAL.SetDesiredState(taskId,userId,desired);
public int PauseAll(int? userId)=>_mDownloadTaskDAL.PauseAll(userId);
public List<DownloadTaskModel> GetForWorker()=>_mDownloadTaskDAL.GetForWorker();
public void SaveSnapshot(DownloadTaskModel mDownloadTaskModel)=>_mDownloadTaskDAL.SaveSnapshot(mDownloadTaskModel);
public void SaveSnapshots(IEnumerable<DownloadTaskModel> tasks)=>_mDownloadTaskDAL.SaveSnapshots(tasks);
}}
