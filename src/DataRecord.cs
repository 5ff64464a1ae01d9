using System;
using System.Runtime.InteropServices;

// Token: 0x02000115 RID: 277
[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 40)]
internal struct DataRecord
{
	// Token: 0x04000A34 RID: 2612
	public DeviceStateBlock2 Header;

	// Token: 0x04000A35 RID: 2613
	public Guid Identifier;

	// Token: 0x04000A36 RID: 2614
	public string Name;

	// Token: 0x060006E4 RID: 1764 RVA: 0x0A447B60 File Offset: 0x0A446560
	internal void PopulateRecord(ref DataRecord.NativeRecord record)
	{
	}

	// Token: 0x02000116 RID: 278
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1, Size = 552)]
	internal struct NativeRecord
	{
		// Token: 0x04000A37 RID: 2615
		public DeviceStateBlock2 Header;

		// Token: 0x04000A38 RID: 2616
		public Guid Identifier;

		// Token: 0x04000A39 RID: 2617
		public char FirstChar;

		// Token: 0x04000A3A RID: 2618
		private char Char001;

		// Token: 0x04000A3B RID: 2619
		private char Char002;

		// Token: 0x04000A3C RID: 2620
		private char Char003;

		// Token: 0x04000A3D RID: 2621
		private char Char004;

		// Token: 0x04000A3E RID: 2622
		private char Char005;

		// Token: 0x04000A3F RID: 2623
		private char Char006;

		// Token: 0x04000A40 RID: 2624
		private char Char007;

		// Token: 0x04000A41 RID: 2625
		private char Char008;

		// Token: 0x04000A42 RID: 2626
		private char Char009;

		// Token: 0x04000A43 RID: 2627
		private char Char010;

		// Token: 0x04000A44 RID: 2628
		private char Char011;

		// Token: 0x04000A45 RID: 2629
		private char Char012;

		// Token: 0x04000A46 RID: 2630
		private char Char013;

		// Token: 0x04000A47 RID: 2631
		private char Char014;

		// Token: 0x04000A48 RID: 2632
		private char Char015;

		// Token: 0x04000A49 RID: 2633
		private char Char016;

		// Token: 0x04000A4A RID: 2634
		private char Char017;

		// Token: 0x04000A4B RID: 2635
		private char Char018;

		// Token: 0x04000A4C RID: 2636
		private char Char019;

		// Token: 0x04000A4D RID: 2637
		private char Char020;

		// Token: 0x04000A4E RID: 2638
		private char Char021;

		// Token: 0x04000A4F RID: 2639
		private char Char022;

		// Token: 0x04000A50 RID: 2640
		private char Char023;

		// Token: 0x04000A51 RID: 2641
		private char Char024;

		// Token: 0x04000A52 RID: 2642
		private char Char025;

		// Token: 0x04000A53 RID: 2643
		private char Char026;

		// Token: 0x04000A54 RID: 2644
		private char Char027;

		// Token: 0x04000A55 RID: 2645
		private char Char028;

		// Token: 0x04000A56 RID: 2646
		private char Char029;

		// Token: 0x04000A57 RID: 2647
		private char Char030;

		// Token: 0x04000A58 RID: 2648
		private char Char031;

		// Token: 0x04000A59 RID: 2649
		private char Char032;

		// Token: 0x04000A5A RID: 2650
		private char Char033;

		// Token: 0x04000A5B RID: 2651
		private char Char034;

		// Token: 0x04000A5C RID: 2652
		private char Char035;

		// Token: 0x04000A5D RID: 2653
		private char Char036;

		// Token: 0x04000A5E RID: 2654
		private char Char037;

		// Token: 0x04000A5F RID: 2655
		private char Char038;

		// Token: 0x04000A60 RID: 2656
		private char Char039;

		// Token: 0x04000A61 RID: 2657
		private char Char040;

		// Token: 0x04000A62 RID: 2658
		private char Char041;

		// Token: 0x04000A63 RID: 2659
		private char Char042;

		// Token: 0x04000A64 RID: 2660
		private char Char043;

		// Token: 0x04000A65 RID: 2661
		private char Char044;

		// Token: 0x04000A66 RID: 2662
		private char Char045;

		// Token: 0x04000A67 RID: 2663
		private char Char046;

		// Token: 0x04000A68 RID: 2664
		private char Char047;

		// Token: 0x04000A69 RID: 2665
		private char Char048;

		// Token: 0x04000A6A RID: 2666
		private char Char049;

		// Token: 0x04000A6B RID: 2667
		private char Char050;

		// Token: 0x04000A6C RID: 2668
		private char Char051;

		// Token: 0x04000A6D RID: 2669
		private char Char052;

		// Token: 0x04000A6E RID: 2670
		private char Char053;

		// Token: 0x04000A6F RID: 2671
		private char Char054;

		// Token: 0x04000A70 RID: 2672
		private char Char055;

		// Token: 0x04000A71 RID: 2673
		private char Char056;

		// Token: 0x04000A72 RID: 2674
		private char Char057;

		// Token: 0x04000A73 RID: 2675
		private char Char058;

		// Token: 0x04000A74 RID: 2676
		private char Char059;

		// Token: 0x04000A75 RID: 2677
		private char Char060;

		// Token: 0x04000A76 RID: 2678
		private char Char061;

		// Token: 0x04000A77 RID: 2679
		private char Char062;

		// Token: 0x04000A78 RID: 2680
		private char Char063;

		// Token: 0x04000A79 RID: 2681
		private char Char064;

		// Token: 0x04000A7A RID: 2682
		private char Char065;

		// Token: 0x04000A7B RID: 2683
		private char Char066;

		// Token: 0x04000A7C RID: 2684
		private char Char067;

		// Token: 0x04000A7D RID: 2685
		private char Char068;

		// Token: 0x04000A7E RID: 2686
		private char Char069;

		// Token: 0x04000A7F RID: 2687
		private char Char070;

		// Token: 0x04000A80 RID: 2688
		private char Char071;

		// Token: 0x04000A81 RID: 2689
		private char Char072;

		// Token: 0x04000A82 RID: 2690
		private char Char073;

		// Token: 0x04000A83 RID: 2691
		private char Char074;

		// Token: 0x04000A84 RID: 2692
		private char Char075;

		// Token: 0x04000A85 RID: 2693
		private char Char076;

		// Token: 0x04000A86 RID: 2694
		private char Char077;

		// Token: 0x04000A87 RID: 2695
		private char Char078;

		// Token: 0x04000A88 RID: 2696
		private char Char079;

		// Token: 0x04000A89 RID: 2697
		private char Char080;

		// Token: 0x04000A8A RID: 2698
		private char Char081;

		// Token: 0x04000A8B RID: 2699
		private char Char082;

		// Token: 0x04000A8C RID: 2700
		private char Char083;

		// Token: 0x04000A8D RID: 2701
		private char Char084;

		// Token: 0x04000A8E RID: 2702
		private char Char085;

		// Token: 0x04000A8F RID: 2703
		private char Char086;

		// Token: 0x04000A90 RID: 2704
		private char Char087;

		// Token: 0x04000A91 RID: 2705
		private char Char088;

		// Token: 0x04000A92 RID: 2706
		private char Char089;

		// Token: 0x04000A93 RID: 2707
		private char Char090;

		// Token: 0x04000A94 RID: 2708
		private char Char091;

		// Token: 0x04000A95 RID: 2709
		private char Char092;

		// Token: 0x04000A96 RID: 2710
		private char Char093;

		// Token: 0x04000A97 RID: 2711
		private char Char094;

		// Token: 0x04000A98 RID: 2712
		private char Char095;

		// Token: 0x04000A99 RID: 2713
		private char Char096;

		// Token: 0x04000A9A RID: 2714
		private char Char097;

		// Token: 0x04000A9B RID: 2715
		private char Char098;

		// Token: 0x04000A9C RID: 2716
		private char Char099;

		// Token: 0x04000A9D RID: 2717
		private char Char100;

		// Token: 0x04000A9E RID: 2718
		private char Char101;

		// Token: 0x04000A9F RID: 2719
		private char Char102;

		// Token: 0x04000AA0 RID: 2720
		private char Char103;

		// Token: 0x04000AA1 RID: 2721
		private char Char104;

		// Token: 0x04000AA2 RID: 2722
		private char Char105;

		// Token: 0x04000AA3 RID: 2723
		private char Char106;

		// Token: 0x04000AA4 RID: 2724
		private char Char107;

		// Token: 0x04000AA5 RID: 2725
		private char Char108;

		// Token: 0x04000AA6 RID: 2726
		private char Char109;

		// Token: 0x04000AA7 RID: 2727
		private char Char110;

		// Token: 0x04000AA8 RID: 2728
		private char Char111;

		// Token: 0x04000AA9 RID: 2729
		private char Char112;

		// Token: 0x04000AAA RID: 2730
		private char Char113;

		// Token: 0x04000AAB RID: 2731
		private char Char114;

		// Token: 0x04000AAC RID: 2732
		private char Char115;

		// Token: 0x04000AAD RID: 2733
		private char Char116;

		// Token: 0x04000AAE RID: 2734
		private char Char117;

		// Token: 0x04000AAF RID: 2735
		private char Char118;

		// Token: 0x04000AB0 RID: 2736
		private char Char119;

		// Token: 0x04000AB1 RID: 2737
		private char Char120;

		// Token: 0x04000AB2 RID: 2738
		private char Char121;

		// Token: 0x04000AB3 RID: 2739
		private char Char122;

		// Token: 0x04000AB4 RID: 2740
		private char Char123;

		// Token: 0x04000AB5 RID: 2741
		private char Char124;

		// Token: 0x04000AB6 RID: 2742
		private char Char125;

		// Token: 0x04000AB7 RID: 2743
		private char Char126;

		// Token: 0x04000AB8 RID: 2744
		private char Char127;

		// Token: 0x04000AB9 RID: 2745
		private char Char128;

		// Token: 0x04000ABA RID: 2746
		private char Char129;

		// Token: 0x04000ABB RID: 2747
		private char Char130;

		// Token: 0x04000ABC RID: 2748
		private char Char131;

		// Token: 0x04000ABD RID: 2749
		private char Char132;

		// Token: 0x04000ABE RID: 2750
		private char Char133;

		// Token: 0x04000ABF RID: 2751
		private char Char134;

		// Token: 0x04000AC0 RID: 2752
		private char Char135;

		// Token: 0x04000AC1 RID: 2753
		private char Char136;

		// Token: 0x04000AC2 RID: 2754
		private char Char137;

		// Token: 0x04000AC3 RID: 2755
		private char Char138;

		// Token: 0x04000AC4 RID: 2756
		private char Char139;

		// Token: 0x04000AC5 RID: 2757
		private char Char140;

		// Token: 0x04000AC6 RID: 2758
		private char Char141;

		// Token: 0x04000AC7 RID: 2759
		private char Char142;

		// Token: 0x04000AC8 RID: 2760
		private char Char143;

		// Token: 0x04000AC9 RID: 2761
		private char Char144;

		// Token: 0x04000ACA RID: 2762
		private char Char145;

		// Token: 0x04000ACB RID: 2763
		private char Char146;

		// Token: 0x04000ACC RID: 2764
		private char Char147;

		// Token: 0x04000ACD RID: 2765
		private char Char148;

		// Token: 0x04000ACE RID: 2766
		private char Char149;

		// Token: 0x04000ACF RID: 2767
		private char Char150;

		// Token: 0x04000AD0 RID: 2768
		private char Char151;

		// Token: 0x04000AD1 RID: 2769
		private char Char152;

		// Token: 0x04000AD2 RID: 2770
		private char Char153;

		// Token: 0x04000AD3 RID: 2771
		private char Char154;

		// Token: 0x04000AD4 RID: 2772
		private char Char155;

		// Token: 0x04000AD5 RID: 2773
		private char Char156;

		// Token: 0x04000AD6 RID: 2774
		private char Char157;

		// Token: 0x04000AD7 RID: 2775
		private char Char158;

		// Token: 0x04000AD8 RID: 2776
		private char Char159;

		// Token: 0x04000AD9 RID: 2777
		private char Char160;

		// Token: 0x04000ADA RID: 2778
		private char Char161;

		// Token: 0x04000ADB RID: 2779
		private char Char162;

		// Token: 0x04000ADC RID: 2780
		private char Char163;

		// Token: 0x04000ADD RID: 2781
		private char Char164;

		// Token: 0x04000ADE RID: 2782
		private char Char165;

		// Token: 0x04000ADF RID: 2783
		private char Char166;

		// Token: 0x04000AE0 RID: 2784
		private char Char167;

		// Token: 0x04000AE1 RID: 2785
		private char Char168;

		// Token: 0x04000AE2 RID: 2786
		private char Char169;

		// Token: 0x04000AE3 RID: 2787
		private char Char170;

		// Token: 0x04000AE4 RID: 2788
		private char Char171;

		// Token: 0x04000AE5 RID: 2789
		private char Char172;

		// Token: 0x04000AE6 RID: 2790
		private char Char173;

		// Token: 0x04000AE7 RID: 2791
		private char Char174;

		// Token: 0x04000AE8 RID: 2792
		private char Char175;

		// Token: 0x04000AE9 RID: 2793
		private char Char176;

		// Token: 0x04000AEA RID: 2794
		private char Char177;

		// Token: 0x04000AEB RID: 2795
		private char Char178;

		// Token: 0x04000AEC RID: 2796
		private char Char179;

		// Token: 0x04000AED RID: 2797
		private char Char180;

		// Token: 0x04000AEE RID: 2798
		private char Char181;

		// Token: 0x04000AEF RID: 2799
		private char Char182;

		// Token: 0x04000AF0 RID: 2800
		private char Char183;

		// Token: 0x04000AF1 RID: 2801
		private char Char184;

		// Token: 0x04000AF2 RID: 2802
		private char Char185;

		// Token: 0x04000AF3 RID: 2803
		private char Char186;

		// Token: 0x04000AF4 RID: 2804
		private char Char187;

		// Token: 0x04000AF5 RID: 2805
		private char Char188;

		// Token: 0x04000AF6 RID: 2806
		private char Char189;

		// Token: 0x04000AF7 RID: 2807
		private char Char190;

		// Token: 0x04000AF8 RID: 2808
		private char Char191;

		// Token: 0x04000AF9 RID: 2809
		private char Char192;

		// Token: 0x04000AFA RID: 2810
		private char Char193;

		// Token: 0x04000AFB RID: 2811
		private char Char194;

		// Token: 0x04000AFC RID: 2812
		private char Char195;

		// Token: 0x04000AFD RID: 2813
		private char Char196;

		// Token: 0x04000AFE RID: 2814
		private char Char197;

		// Token: 0x04000AFF RID: 2815
		private char Char198;

		// Token: 0x04000B00 RID: 2816
		private char Char199;

		// Token: 0x04000B01 RID: 2817
		private char Char200;

		// Token: 0x04000B02 RID: 2818
		private char Char201;

		// Token: 0x04000B03 RID: 2819
		private char Char202;

		// Token: 0x04000B04 RID: 2820
		private char Char203;

		// Token: 0x04000B05 RID: 2821
		private char Char204;

		// Token: 0x04000B06 RID: 2822
		private char Char205;

		// Token: 0x04000B07 RID: 2823
		private char Char206;

		// Token: 0x04000B08 RID: 2824
		private char Char207;

		// Token: 0x04000B09 RID: 2825
		private char Char208;

		// Token: 0x04000B0A RID: 2826
		private char Char209;

		// Token: 0x04000B0B RID: 2827
		private char Char210;

		// Token: 0x04000B0C RID: 2828
		private char Char211;

		// Token: 0x04000B0D RID: 2829
		private char Char212;

		// Token: 0x04000B0E RID: 2830
		private char Char213;

		// Token: 0x04000B0F RID: 2831
		private char Char214;

		// Token: 0x04000B10 RID: 2832
		private char Char215;

		// Token: 0x04000B11 RID: 2833
		private char Char216;

		// Token: 0x04000B12 RID: 2834
		private char Char217;

		// Token: 0x04000B13 RID: 2835
		private char Char218;

		// Token: 0x04000B14 RID: 2836
		private char Char219;

		// Token: 0x04000B15 RID: 2837
		private char Char220;

		// Token: 0x04000B16 RID: 2838
		private char Char221;

		// Token: 0x04000B17 RID: 2839
		private char Char222;

		// Token: 0x04000B18 RID: 2840
		private char Char223;

		// Token: 0x04000B19 RID: 2841
		private char Char224;

		// Token: 0x04000B1A RID: 2842
		private char Char225;

		// Token: 0x04000B1B RID: 2843
		private char Char226;

		// Token: 0x04000B1C RID: 2844
		private char Char227;

		// Token: 0x04000B1D RID: 2845
		private char Char228;

		// Token: 0x04000B1E RID: 2846
		private char Char229;

		// Token: 0x04000B1F RID: 2847
		private char Char230;

		// Token: 0x04000B20 RID: 2848
		private char Char231;

		// Token: 0x04000B21 RID: 2849
		private char Char232;

		// Token: 0x04000B22 RID: 2850
		private char Char233;

		// Token: 0x04000B23 RID: 2851
		private char Char234;

		// Token: 0x04000B24 RID: 2852
		private char Char235;

		// Token: 0x04000B25 RID: 2853
		private char Char236;

		// Token: 0x04000B26 RID: 2854
		private char Char237;

		// Token: 0x04000B27 RID: 2855
		private char Char238;

		// Token: 0x04000B28 RID: 2856
		private char Char239;

		// Token: 0x04000B29 RID: 2857
		private char Char240;

		// Token: 0x04000B2A RID: 2858
		private char Char241;

		// Token: 0x04000B2B RID: 2859
		private char Char242;

		// Token: 0x04000B2C RID: 2860
		private char Char243;

		// Token: 0x04000B2D RID: 2861
		private char Char244;

		// Token: 0x04000B2E RID: 2862
		private char Char245;

		// Token: 0x04000B2F RID: 2863
		private char Char246;

		// Token: 0x04000B30 RID: 2864
		private char Char247;

		// Token: 0x04000B31 RID: 2865
		private char Char248;

		// Token: 0x04000B32 RID: 2866
		private char Char249;

		// Token: 0x04000B33 RID: 2867
		private char Char250;

		// Token: 0x04000B34 RID: 2868
		private char Char251;

		// Token: 0x04000B35 RID: 2869
		private char Char252;

		// Token: 0x04000B36 RID: 2870
		private char Char253;

		// Token: 0x04000B37 RID: 2871
		private char Char254;

		// Token: 0x04000B38 RID: 2872
		private char Char255;

		// Token: 0x04000B39 RID: 2873
		private char Char256;

		// Token: 0x04000B3A RID: 2874
		private char Char257;

		// Token: 0x04000B3B RID: 2875
		private char Char258;

		// Token: 0x04000B3C RID: 2876
		private char Char259;
	}
}
