namespace Neptune.Common
{
    /// <summary>
    /// 请求提交模式
    /// </summary>
    public enum RequestContentType
    {
        /// <summary>
        /// Json方式提交
        /// </summary>
        Json,
        /// <summary>
        /// 表单方式提交
        /// </summary>
        Form,
        /// <summary>
        /// URL 方式提交
        /// </summary>
        Url,
        /// <summary>
        /// 文件上传方式提交
        /// </summary>
        File
    }
}
