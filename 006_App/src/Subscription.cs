/*
 * Holds an action, a type, a day count and a checkout URL read from JSON. It also derives an
 * AccountStatus from the type string through Kind, which Json.NET neither reads nor writes.
 */
using Newtonsoft.Json;

internal class Subscription
{
    [JsonProperty("action")]
    public string Action
    {
        get
        {
            return action;
        }
        set
        {
            action = value;
        }
    }

    [JsonProperty("type")]
    public string Type
    {
        get
        {
            return type;
        }
        set
        {
            type = value;
        }
    }

    [JsonProperty("days")]
    public int Days
    {
        get
        {
            return days;
        }
        set
        {
            days = value;
        }
    }

    [JsonIgnore]
    public AccountStatus Kind
    {
        get
        {
            // Matching is exact and case-sensitive: "Trial", null or any other string falls
            // through to AccountStatus.NONE.
            string array = Type;
            if (array == "trial")
            {
                return AccountStatus.TRIAL;
            }
            if (array == "subscription")
            {
                return AccountStatus.SUBSCRIPTION;
            }
            if (array == "purchase")
            {
                return AccountStatus.PURCHASE;
            }
            return AccountStatus.NONE;
        }
    }

    [JsonProperty("checkoutUrl")]
    public string CheckoutUrl
    {
        get
        {
            return checkoutUrl;
        }
        set
        {
            checkoutUrl = value;
        }
    }

    public Subscription()
    {
        // A JSON body without "days" keeps this default of 7.
        Days = 7;
    }

    private string action;
    private string type;
    private int days;
    private string checkoutUrl;
}
