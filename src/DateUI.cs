/*
 * Keeps five input fields showing one moment, _displayed, which sits on a 10-minute step. The
 * allowed window is recomputed from the clock on each call and runs from midnight four days before
 * the newest moment up to the newest, which is twelve hours before now. SetNewest and SetOldest
 * jump to either end. Each Increment method steps one unit and passes the result to TrySetFields,
 * which either writes all five fields or flashes the stepped field when the result leaves the
 * window. Start must run first, since it records the colour every flash returns to.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class DateUI : MonoBehaviour
{
    public InputField YearInput;
    public InputField MonthInput;
    public InputField DayInput;
    public InputField HourInput;
    public InputField MinuteInput;
    
    DateTime _now;
    DateTime _newest;
    DateTime _oldest;
    DateTime _displayed;

    Color _defaultColor;
    
    [Space (10)]
    public Color FlashColor = new Color (0.5f, 0.13f, 0.13f);
    public float FlashTime = 0.3f;

    public void Start ()
    {
        _defaultColor = YearInput.GetComponent <Image> ().color;
        SetNewest ();
    }

    void UpdateTimes ()
    {
        _now = DateTime.Now;

        _newest = DateTime.Now.AddHours (-12);
        _newest = RoundMinute (_newest);
        
        // Subtracting the hour count plus 96 hours, with the minutes and seconds, lands on
        // midnight four days earlier: a newest of 14:30:00 gives an offset of 110:30:00 and an
        // oldest of 00:00 four days back.
        TimeSpan offset = new TimeSpan (_newest.Hour + 96, _newest.Minute, _newest.Second);
        _oldest = _newest;
        _oldest -= offset; 
        _oldest = RoundMinute (_oldest);
    }

    /// <summary>
    /// Drops the time to its 10-minute step, so 14:37:20 becomes 14:30:00.
    /// </summary>
    DateTime RoundMinute (DateTime source)
    {
        // Ticks count from year 1 and a day holds a whole number of 10-minute steps, so the
        // remainder is the time past the last step on the clock, seconds and fractions included.
        TimeSpan roundTimeSpan = new TimeSpan (source.Ticks % (TimeSpan.TicksPerMinute * 10));
        return source - roundTimeSpan;
    }

    public void SetNewest ()
    {
        UpdateTimes ();
        _displayed = _newest;

        YearInput.text = _newest.ToString ("yyyy");
        MonthInput.text = _newest.ToString ("MM");
        DayInput.text = _newest.ToString ("dd");
        HourInput.text = _newest.ToString ("HH");
        MinuteInput.text = _newest.ToString ("mm");
    }

    public void SetOldest ()
    {
        UpdateTimes ();
        _displayed = _oldest;

        YearInput.text = _oldest.ToString ("yyyy");
        MonthInput.text = _oldest.ToString ("MM");
        DayInput.text = _oldest.ToString ("dd");
        HourInput.text = _oldest.ToString ("HH");
        MinuteInput.text = _oldest.ToString ("mm");
    }

    void TrySetFields (DateTime newTime, InputField source)
    {
        newTime = RoundMinute (newTime);

        // Out-of-range results leave _displayed and every field unchanged; only the stepped field
        // flashes.
        if (newTime > _newest || newTime < _oldest)
        {
            StartCoroutine (FlashInputField (source, FlashColor, FlashTime));
        }
        else
        {
            _displayed = newTime;

            YearInput.text = _displayed.ToString ("yyyy");
            MonthInput.text = _displayed.ToString ("MM");
            DayInput.text = _displayed.ToString ("dd");
            HourInput.text = _displayed.ToString ("HH");
            MinuteInput.text = _displayed.ToString ("mm");
        }
    }

    public void IncrementYear (int increment)
    {
        UpdateTimes ();
        // Steps start from the shown moment, not the field texts, after the bounds are refreshed
        // so the window follows the clock; AddYears and AddMonths clamp the day, so January 31
        // plus one month gives the last day of February.
        DateTime newTime = _displayed.AddYears (increment);

        TrySetFields (newTime, YearInput);
    }

    public void IncrementMonth (int increment)
    {
        UpdateTimes ();
        DateTime newTime = _displayed.AddMonths (increment);

        TrySetFields (newTime, MonthInput);
    }

    public void IncrementDay (int increment)
    {
        UpdateTimes ();
        DateTime newTime = _displayed.AddDays (increment);

        TrySetFields (newTime, DayInput);
    }

    public void IncrementHour (int increment)
    {
        UpdateTimes ();
        DateTime newTime = _displayed.AddHours (increment);

        TrySetFields (newTime, HourInput);
    }

    public void IncrementMinute (int increment)
    {
        UpdateTimes ();
        DateTime newTime = _displayed.AddMinutes (increment);
        
        TrySetFields (newTime, MinuteInput);
    }

    IEnumerator FlashInputField (InputField target, Color flashColor, float duration)
    {
        Image image = target.GetComponent <Image> ();
        Color startColor = _defaultColor;

        // Each half takes duration / 2 seconds, 0.15 s for the default 0.3; the colour is set once
        // more at the end because the loops stop before reaching exactly 1.
        for (float i = 0; i <= 1; i += Time.deltaTime / (duration * 0.5f))
        {
            image.color = Color.Lerp (startColor, flashColor, i);
            yield return null;
        }

        for (float i = 0; i <= 1; i += Time.deltaTime / (duration * 0.5f))
        {
            image.color = Color.Lerp (flashColor, startColor, i);
            yield return null;
        }

        image.color = startColor;
    }
}
