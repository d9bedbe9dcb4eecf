/*
 * Each test joins bill lines with "\n", passes them to BillScan.Rows with a fixed Today, and
 * compares the whole result. Every row the tests expect holds a date, a positive amount, a
 * description and an income flag. The income flag does not follow the amount's sign: "-1,000.00"
 * is income here, but "-8.00" is not.
 */
namespace Zalvavio.Tests;

// BillScan.Rows: the text read from a bill (OCR lines, a PDF's pages or a CSV) to the rows offered
// for booking, as BillScan.Show calls it.
public class BillScanTests
{
    /// <summary>
    /// Fixing Today at 2024-04-01 lets a date given without a year resolve to a known year. 12月30日
    /// would fall after today, so it becomes 2023-12-30. 3月31日 stays in 2024.
    /// </summary>
    static readonly DateTime Today = new(2024, 4, 1);

    [Fact]
    public void Bill_lines_with_dates_and_amounts_give_those_rows()
    {
        // The header line and the closing total line have no date, so they give no row. The
        // expected rows show that thousands separators are removed and that the trailing card
        // digits are dropped from the description.
        var rows = BillScan.Rows(string.Join("\n",
            "交易日 记账日 交易摘要 人民币金额",
            "03-15 03-16 美团外卖 尾号6222021234 56.00",
            "2024/03/20 还款 -1,000.00",
            "2024-03-21 10:02:33,商户消费,星巴克,支出,¥38.50,零钱,4200001234567890",
            "3月18日 09:00 扫二维码付款-给早餐店 -8.00",
            "3月20日 18:30 微信红包-来自张三 +200.00",
            "2024-03-01 房租 -4,500.00",
            "本期应还金额 1,056.00"), Today);

        Assert.Equal(
            [
                new BillScan.Row(new(2024, 3, 15), 56.00m, "美团外卖 尾号", false),
                new BillScan.Row(new(2024, 3, 20), 1000.00m, "还款", true),
                new BillScan.Row(new(2024, 3, 21), 38.50m, "商户消费 星巴克 支出 零钱", false),
                new BillScan.Row(new(2024, 3, 18), 8.00m, "扫二维码付款-给早餐店", false),
                new BillScan.Row(new(2024, 3, 20), 200.00m, "微信红包-来自张三", true),
                new BillScan.Row(new(2024, 3, 1), 4500.00m, "房租", false),
            ], rows);
    }

    [Fact]
    public void Lines_without_a_usable_amount_or_date_give_none()
    {
        // Each line fails one requirement: a missing amount, a zero amount, a missing date, or a
        // date that does not exist (30 February 2024).
        var rows = BillScan.Rows(string.Join("\n",
            "2024-03-21 星巴克",          // no amount
            "2024-03-22 年费 0.00",       // nothing to book
            "卡号 6222 0212 3456",        // no date
            "2024-02-30 错日期 12.00"),   // no such day
            Today);

        Assert.Empty(rows);
    }

    [Fact]
    public void A_date_without_its_year_after_today_is_last_year()
    {
        var rows = BillScan.Rows("12月30日 退款 88.00\n3月31日 午饭 20.00", Today);

        Assert.Equal([new DateTime(2023, 12, 30), new DateTime(2024, 3, 31)], rows.Select(r => r.Date));
        Assert.True(rows[0].Income);
    }
}
