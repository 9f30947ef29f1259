namespace PasscodeGen
{
    // 定义 POINT 结构体
    public struct POINT
    {
        public int x;
        public int y;
    }
}
