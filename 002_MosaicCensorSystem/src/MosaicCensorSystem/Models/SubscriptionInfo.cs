using System;

namespace MosaicCensorSystem.Models
{
    /// <summary>현재 사용자의 구독 정보 (로그인 결과, 로그인 없으면 free).</summary>
    public class SubscriptionInfo
    {
        public string Id { get; set; }
        public string Email { get; set; }
        public string Tier { get; set; } = "free";
        public DateTime ExpiresAt { get; set; }
    }
}
