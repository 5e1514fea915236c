namespace DBTool
{
    /// <summary>
    /// sql参数
    /// </summary>
    public class DcParam
    {
        /// <summary>
        /// 参数名
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// 参数值
        /// </summary>
        public object Value { get; set; }

        public DcParam(string name, object value)
        {
            this.Name = name;
            this.Value = value;
        }
    }
}
