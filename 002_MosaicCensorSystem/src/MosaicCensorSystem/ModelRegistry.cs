using System;
using MosaicCensorSystem.Properties;

namespace MosaicCensorSystem
{
    /// <summary>모델 하나의 클래스 목록과 표시 이름.</summary>
    public sealed class ModelDefinition
    {
        public ModelDefinition(string[] classes) => Classes = classes;

        /// <summary>모델 출력 인덱스 순서의 클래스 이름.</summary>
        public string[] Classes { get; }

        /// <summary>Strings 의 Target_&lt;클래스&gt; (없으면 클래스 이름 그대로).</summary>
        public string GetDisplayName(string cls)
        {
            if (Array.IndexOf(Classes, cls) < 0) return cls;
            string name = Strings.ResourceManager.GetString("Target_" + cls, Strings.Culture);
            return string.IsNullOrEmpty(name) ? cls : name;
        }
    }

    /// <summary>
    /// 일반(HBB) 모델과 정밀(OBB) 모델의 클래스 정의.
    /// ⚠ 배열 순서는 각 모델 출력의 클래스 인덱스 순서와 반드시 같아야 한다.
    /// </summary>
    public static class ModelRegistry
    {
        public static readonly ModelDefinition Standard = new ModelDefinition(new[]
        {
            "얼굴", "가슴", "보지", "팬티", "자지", "엉덩이", "항문", "겨드랑이", "배꼽", "발", "손", "눈",
            "신발", "몸 전체", "여성", "여성얼굴", "남성얼굴", "가슴_속옷", "가슴_옷", "옷입은가슴", "옷입은하체",
            "하체", "교미", "성행위",
        });

        /// <summary>정밀 모델 — 첫 클래스가 Face_Female 이라 창들이 두 모델을 구분한다.</summary>
        public static readonly ModelDefinition Oriented = new ModelDefinition(new[]
        {
            "Face_Female", "Face_Male", "Breast_Nude", "Breast_Underwear", "Breast_Clothed", "Butt_Nude",
            "Butt_Clothed", "Vulva_Nude", "Penis", "Anus", "Armpit", "Navel", "Feet", "Hands", "Shoes", "Eyes",
            "Panty", "Hpis", "Sex_Act", "Body_Full",
        });
    }
}
